/*
 * Adds camera-based object detection and point-and-go laser moves to the main window. Detection
 * takes a rectified workspace frame. It also uses an empty-bed background photo, but only while
 * that photo still matches the current calibration and work area, and runs CameraVisionDetector
 * off the UI thread. The detected objects fill _cameraVisionObjects, which the overlay, the panel,
 * hit-testing and centring all read. _cameraVisionProcessing stops detections from overlapping,
 * while _cameraVisionInteractionMode and _pointMoveModeEnabled decide how Escape and the active
 * mode are handled. Centring a selection on an object first transforms clones as a preview, and
 * only after an undo snapshot commits the change, provided the preview stays inside the machine
 * area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Mitania.Localization;
using Point = System.Windows.Point;
using Size = OpenCvSharp.Size;
using Window = System.Windows.Window;

namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one G-code block for the move. M5 turns the laser off, G21 sets millimetres, G90 sets
    /// absolute coordinates and G54 selects the work offset. A G1 move follows, then either M3 at
    /// the frame-guide power or M5 again. The move is refused while a main laser job is running.
    /// </summary>
    private async Task MoveLaserToCanvasPointAsync(Point canvasPoint, bool precisionMove)
    {
        if (_mainLaserJobRunning)
        {
            UpdateStatus("Punta e vai non disponibile: è già in corso un'operazione laser.");
            return;
        }

        var options = GatherMainLaserJobOptions();
        if (!ValidateManualLaserConnection(options))
        {
            return;
        }

        var machinePoint = CanvasPointToMachinePoint(canvasPoint);
        var speed = GetMainLaserJogSpeed();
        if (precisionMove)
        {
            // A precision move runs at a fifth of the jog speed, kept within 50–900. For example,
            // a jog speed of 3000 gives 600, 6000 gives 1200 and is capped at 900, and 100 gives
            // 20 and is raised to 50.
            speed = Math.Clamp(speed * 0.2, 50, 900);
        }

        // The in-flight flag and the overlay marker from the last point to the target stay active
        // for as long as the send is awaited.
        _pointMoveInFlight = true;
        WorkspaceGridOverlay?.SetPointMoveOverlay(_lastPointMoveCanvasPoint, canvasPoint, machinePoint, true);

        // The frame-guide state is read once, so the command text and the flag passed to the send
        // call always agree.
        var frameGuideActive = _mainFrameGuideLaserActive;
        var spindlePower = frameGuideActive ? GetMainFrameGuideLaserPowerValue(options) : 0;
        var movementCommand = $"M5\nG21\nG90\nG54\nG1 X{Fmt(machinePoint.X)} Y{Fmt(machinePoint.Y)} F{Fmt(speed)}\nG54\n{(frameGuideActive ? $"M3 S{spindlePower}" : "M5")}";
        // The cached laser frame is invalidated before sending, because the head will be at a new
        // position afterwards.
        InvalidateLaserFrameAfterMachineMove();
        var ok = await SendManualLaserCommandAsync(
            options,
            movementCommand,
            "Punta e vai X" + Fmt(machinePoint.X) + " Y" + Fmt(machinePoint.Y) + (precisionMove ? " · lento" : string.Empty),
            frameGuideActive,
            true,
            _appConfig.Machine.HomeOnConnect,
            true,
            null);

        _pointMoveInFlight = false;
        // The new point is remembered only when the send succeeded and point-and-go is still
        // enabled. Otherwise the overlay is cleared, so no stale target marker remains.
        if (ok && _pointMoveModeEnabled)
        {
            _lastPointMoveCanvasPoint = canvasPoint;
            WorkspaceGridOverlay?.SetPointMoveOverlay(canvasPoint, canvasPoint, machinePoint, false);
            UpdateStatus(Loc.F("Status.131", $"Punta e vai completato: X {Fmt(machinePoint.X)} · Y {Fmt(machinePoint.Y)} mm."));
        }
        else
        {
            WorkspaceGridOverlay?.ClearPointMoveOverlay();
        }

        UpdatePointMoveSafetyUi();
    }

    /// <summary>
    /// Reuses any existing detections. Otherwise it runs a fresh detection and reports whether
    /// anything was found. It returns false when detection was skipped because it was busy or the
    /// camera is uncalibrated, when it failed, or when it found no objects.
    /// </summary>
    private async Task<bool> EnsureCameraVisionObjectsAsync()
    {
        if (_cameraVisionObjects.Count > 0)
        {
            return true;
        }

        await DetectCameraVisionObjectsAsync(forceFreshFrame: true);
        return _cameraVisionObjects.Count > 0;
    }

    private async Task DetectCameraVisionObjectsAsync(bool forceFreshFrame)
    {
        if (_cameraVisionProcessing)
        {
            ShowCameraVisionFeedback("Aggiornamento già in corso: attendi il nuovo fotogramma.");
            return;
        }

        // The configuration is normalised before the calibration flag is read, so the check sees
        // consistent camera settings.
        _appConfig.Normalize();
        if (!_appConfig.Machine.Camera.IsFullyCalibrated)
        {
            if (LocalizedMessageBox.Show(
                    this,
                    "Per usare la visione degli oggetti occorre prima completare la calibrazione della fotocamera. Vuoi aprire la procedura guidata?",
                    "Visione camera",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                OpenCameraSetup_Click(this, new RoutedEventArgs());
            }

            return;
        }

        _cameraVisionProcessing = true;
        // Point-and-go mode is switched off before detection begins.
        SetPointMoveMode(false);
        ShowCameraVisionFeedback("Acquisizione del piano reale in corso…");
        try
        {
            Mat? acquiredFrame = null;
            // A stable new frame is captured when one is forced or when no cached frame exists;
            // otherwise a clone of the latest frame is used.
            if (forceFreshFrame || !HasLatestCameraWorkspaceFrame())
            {
                acquiredFrame = await CaptureStableCameraWorkspaceFrameAsync(5);
            }

            // The using declaration disposes whichever Mat was obtained, whether captured or
            // cloned, when the method leaves this scope.
            using var frame = acquiredFrame ?? CloneLatestCameraWorkspaceFrame();
            if (frame == null || frame.Empty())
            {
                UpdateStatus("Visione camera: non è disponibile un fotogramma rettificato valido.");
                return;
            }

            var (width, height) = GetConfiguredMachineArea();
            var settings = ReadCameraVisionDetectionSettings();
            // The background is loaded at the frame's size. It is null when it is missing, stale,
            // or does not fit, and the detector then receives null.
            using var background = TryLoadCameraVisionBackground(frame.Size(), width, height);
            // Detection runs on the thread pool. The frame and background stay alive until the
            // await returns, because their using scope spans it.
            var result = await Task.Run(() => CameraVisionDetector.Detect(frame, width, height, settings, background));
            _cameraVisionObjects.Clear();
            _cameraVisionObjects.AddRange(result.Objects);
            // Hover and selection numbers are cleared because they referred to the previous list
            // of objects.
            _cameraVisionSelectedNumber = null;
            _cameraVisionHoveredNumber = null;
            WorkspaceGridOverlay?.SetCameraVisionObjects(_cameraVisionObjects, null, null);
            if (CameraVisionPanel != null)
            {
                CameraVisionPanel.Visibility = Visibility.Visible;
            }

            UpdateCameraVisionPanel(result.DiagnosticMessage);
            UpdateStatus(result.DiagnosticMessage);
        }
        catch (Exception ex)
        {
            UpdateStatus("Visione camera non riuscita: " + ex.Message);
            LocalizedMessageBox.Show(this, ex.Message, "Visione camera", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The flag is always reset. The panel is refreshed with the hint already on screen, so
            // the background button becomes enabled again without losing the message.
            _cameraVisionProcessing = false;
            UpdateCameraVisionPanel(CameraVisionHintTextBlock?.Text);
        }
    }

    /// <summary>
    /// Returns the stored background path when one is set. Otherwise it makes a new unique name in
    /// the form piano-vuoto-&lt;32 hex digits&gt;.png under
    /// LocalApplicationData\Vectorforge\CameraVision. The folder is not created here.
    /// </summary>
    private string CreateCameraVisionBackgroundPath()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Vectorforge",
            "CameraVision");
        var existingPath = _appConfig.Machine.Camera.VisionBackgroundImagePath;
        if (!string.IsNullOrWhiteSpace(existingPath))
        {
            return existingPath;
        }

        return Path.Combine(root, $"piano-vuoto-{Guid.NewGuid():N}.png");
    }

    /// <summary>
    /// A background counts as compatible when its file exists and it is newer than both
    /// calibrations. Its stored work area must also match within 0.01 mm, and its image aspect must
    /// match the area aspect within 0.025. For example, a 400×400 mm area has aspect 1.0, so a
    /// 1000×1000 image passes and a 1280×1000 image, with aspect 1.28, fails.
    /// </summary>
    private bool HasCompatibleCameraVisionBackground()
    {
        var camera = _appConfig.Machine.Camera;
        if (!camera.HasVisionBackground || !File.Exists(camera.VisionBackgroundImagePath))
        {
            return false;
        }

        if (!IsCameraVisionBackgroundFreshForCalibration(camera))
        {
            return false;
        }

        var (areaWidth, areaHeight) = GetConfiguredMachineArea();
        var areaAspect = areaWidth / Math.Max(1.0, areaHeight);
        // The cast to double avoids integer division, and Math.Max(1.0, …) prevents a division by
        // zero when the height is 0.
        var imageAspect = camera.VisionBackgroundImageWidth / Math.Max(1.0, (double)camera.VisionBackgroundImageHeight);
        return Math.Abs(camera.VisionBackgroundWorkAreaWidthMm - areaWidth) <= 0.01 &&
               Math.Abs(camera.VisionBackgroundWorkAreaHeightMm - areaHeight) <= 0.01 &&
               Math.Abs(areaAspect - imageAspect) <= 0.025;
    }

    /// <summary>
    /// Una foto creata prima di una nuova ottica o allineamento geometrico non è più
    /// un riferimento affidabile per la rettifica del piano reale.
    /// </summary>
    private static bool IsCameraVisionBackgroundFreshForCalibration(CameraProfileConfiguration camera)
    {
        // A background with no capture time is never treated as fresh.
        if (!camera.VisionBackgroundCapturedUtc.HasValue)
        {
            return false;
        }

        var backgroundUtc = camera.VisionBackgroundCapturedUtc.Value;
        // A one-second tolerance applies. A lens calibration 0.8 s after the capture still counts
        // as fresh, while one 2 s after it makes the background stale.
        if (camera.LensCalibratedUtc.HasValue &&
            camera.LensCalibratedUtc.Value > backgroundUtc.AddSeconds(1))
        {
            return false;
        }

        // A missing alignment timestamp counts as fresh. The same one-second tolerance applies as
        // for the lens.
        return !camera.AlignmentCalibratedUtc.HasValue ||
               camera.AlignmentCalibratedUtc.Value <= backgroundUtc.AddSeconds(1);
    }

    /// <summary>
    /// Repeats the freshness and work-area checks against the given dimensions, then reads the file
    /// as a 3-channel colour image. The caller owns the returned Mat and must dispose it.
    /// </summary>
    private Mat? TryLoadCameraVisionBackground(Size expectedSize, double workspaceWidthMm, double workspaceHeightMm)
    {
        var camera = _appConfig.Machine.Camera;
        if (!camera.HasVisionBackground ||
            !IsCameraVisionBackgroundFreshForCalibration(camera) ||
            !File.Exists(camera.VisionBackgroundImagePath) ||
            Math.Abs(camera.VisionBackgroundWorkAreaWidthMm - workspaceWidthMm) > 0.01 ||
            Math.Abs(camera.VisionBackgroundWorkAreaHeightMm - workspaceHeightMm) > 0.01)
        {
            return null;
        }

        var source = Cv2.ImRead(camera.VisionBackgroundImagePath, ImreadModes.Color);
        if (source.Empty())
        {
            source.Dispose();
            return null;
        }

        // An image that already has the frame's exact size is returned without copying.
        if (source.Width == expectedSize.Width && source.Height == expectedSize.Height)
        {
            return source;
        }
        // Images of a different size are accepted only if their aspect is within 0.025 of the
        // frame's. For example, a 1600×800 image fits an 800×400 frame (2.0 against 2.0), but a
        // 1600×900 image (about 1.78) is rejected.
        var expectedAspect = expectedSize.Width / Math.Max(1.0, expectedSize.Height);
        var sourceAspect = source.Width / Math.Max(1.0, source.Height);
        if (Math.Abs(expectedAspect - sourceAspect) > 0.025)
        {
            source.Dispose();
            return null;
        }

        // The loaded source is disposed once it has been resized, so only the resized Mat leaves
        // this method.
        var resized = new Mat();
        Cv2.Resize(source, resized, expectedSize, 0, 0, InterpolationFlags.Linear);
        source.Dispose();
        return resized;
    }

    private CameraVisionDetectionSettings ReadCameraVisionDetectionSettings()
    {
        // Index 0 gives 0.35 and index 2 gives 0.78. Index 1, no selection (-1) and a missing
        // combo box all fall back to 0.55.
        var sensitivity = CameraVisionSensitivityComboBox?.SelectedIndex switch
        {
            0 => 0.35,
            2 => 0.78,
            _ => 0.55
        };

        // The minimum size is clamped to 3–500 mm, so "1" becomes 3 and "800" becomes 500. Text
        // that cannot be evaluated gives 12 mm.
        var minimumSize = TryEvaluateNumericInput(CameraVisionMinSizeTextBox?.Text, out var value)
            ? Math.Clamp(value, 3, 500)
            : 12.0;

        return new CameraVisionDetectionSettings
        {
            Sensitivity = sensitivity,
            MinimumObjectSizeMm = minimumSize
        };
    }

    /// <summary>
    /// Refreshes the count text (singular for exactly one object), the hint and the enabled state
    /// of the buttons. The Centre and Batch buttons need at least one object.
    /// </summary>
    private void UpdateCameraVisionPanel(string? detail = null)
    {
        if (CameraVisionCountTextBlock != null)
        {
            CameraVisionCountTextBlock.Text = _cameraVisionObjects.Count == 1
                ? "1 oggetto rilevato"
                : Loc.F("Dynamic.185", $"{_cameraVisionObjects.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)} oggetti rilevati");
        }

        if (CameraVisionHintTextBlock != null)
        {
            CameraVisionHintTextBlock.Text = string.IsNullOrWhiteSpace(detail)
                ? "Seleziona un disegno, poi usa Centra oppure Ripeti."
                : detail;
        }

        if (CameraVisionCenterButton != null)
        {
            CameraVisionCenterButton.IsEnabled = _cameraVisionObjects.Count > 0;
        }

        if (CameraVisionBatchButton != null)
        {
            CameraVisionBatchButton.IsEnabled = _cameraVisionObjects.Count > 0;
        }

        // The compatibility check touches the file system on every panel refresh. The background
        // button is enabled only when the camera is fully calibrated and no detection is running.
        var hasBackground = HasCompatibleCameraVisionBackground();
        if (_cameraVisionBackgroundButton != null)
        {
            _cameraVisionBackgroundButton.Content = hasBackground
                ? Loc.K("Camera.Background.Update")
                : Loc.K("Camera.Background.Store");
            _cameraVisionBackgroundButton.IsEnabled = _appConfig.Machine.Camera.IsFullyCalibrated && !_cameraVisionProcessing;
        }

        if (_cameraVisionBackgroundStatusTextBlock != null)
        {
            _cameraVisionBackgroundStatusTextBlock.Text = hasBackground
                ? "Riferimento piano attivo"
                : "Riferimento piano non ancora memorizzato";
        }
    }

    private void ShowCameraVisionFeedback(string message)
    {
        // The message is localised once, so the panel and the status bar show identical text.
        var localized = Loc.T(message);
        UpdateCameraVisionPanel(localized);
        UpdateStatus(localized);
    }

    private void ClearCameraVisionDetections(bool hidePanel, string? statusMessage = null)
    {
        // The interaction mode is reset first, so no hover or click handler keeps acting on
        // objects that are about to disappear.
        SetCameraVisionInteractionMode(CameraVisionInteractionMode.None);
        _cameraVisionObjects.Clear();
        _cameraVisionHoveredNumber = null;
        _cameraVisionSelectedNumber = null;
        WorkspaceGridOverlay?.SetCameraVisionObjects(Array.Empty<CameraVisionObject>(), null, null);
        if (hidePanel && CameraVisionPanel != null)
        {
            CameraVisionPanel.Visibility = Visibility.Collapsed;
        }

        UpdateCameraVisionPanel();

        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            UpdateStatus(statusMessage);
        }
    }

    private void SetCameraVisionInteractionMode(CameraVisionInteractionMode mode, bool preservePointMove = false)
    {
        _cameraVisionInteractionMode = mode;
        _cameraVisionHoveredNumber = null;
        // Entering any active vision mode cancels point-and-go unless the caller asks to keep it.
        // Hover is always cleared, while the selected number stays highlighted.
        if (!preservePointMove && mode != CameraVisionInteractionMode.None && _pointMoveModeEnabled)
        {
            SetPointMoveMode(false);
        }
        WorkspaceGridOverlay?.UpdateCameraVisionHighlight(null, _cameraVisionSelectedNumber);

        // The cursor override is released only when neither a vision mode nor point-and-go is
        // still active.
        if (mode == CameraVisionInteractionMode.None && !_pointMoveModeEnabled)
        {
            Mouse.OverrideCursor = null;
        }
    }

    private bool IsCameraVisionInteractionActive() => _pointMoveModeEnabled || _cameraVisionInteractionMode != CameraVisionInteractionMode.None;

    /// <summary>
    /// Escape cancels point-and-go first, and only otherwise cancels a vision mode. Detections are
    /// kept in both cases. Any other key returns false, so the caller can continue its own
    /// handling.
    /// </summary>
    private bool TryHandleCameraVisionKey(KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return false;
        }

        if (_pointMoveModeEnabled)
        {
            SetPointMoveMode(false);
            UpdateStatus("Punta e vai disattivato.");
            e.Handled = true;
            return true;
        }

        if (_cameraVisionInteractionMode != CameraVisionInteractionMode.None)
        {
            SetCameraVisionInteractionMode(CameraVisionInteractionMode.None);
            UpdateStatus("Operazione di visione annullata. I contorni rilevati restano disponibili.");
            e.Handled = true;
            return true;
        }

        return false;
    }

    private bool IsPointInsideMachineArea(Point canvasPoint)
    {
        var (width, height) = GetConfiguredMachineArea();
        // NaN and infinite coordinates are rejected. The bounds are inclusive, from 0 up to the
        // configured width and height.
        return double.IsFinite(canvasPoint.X) && double.IsFinite(canvasPoint.Y) &&
               canvasPoint.X >= 0 && canvasPoint.Y >= 0 &&
               canvasPoint.X <= width && canvasPoint.Y <= height;
    }

    private CameraVisionObject? FindVisionObjectAt(Point canvasPoint)
    {
        // An object that contains the point wins, and the smallest area is preferred, so an inner
        // object is picked over one that surrounds it.
        var exact = _cameraVisionObjects
            .Where(item => item.Contains(canvasPoint))
            .OrderBy(item => item.AreaMm2)
            .FirstOrDefault();
        if (exact != null)
        {
            return exact;
        }

        // If no object contains the point, the nearest centre is taken within a tolerance of
        // max(6, 0.32 × the shorter side). For example, a 50×20 object allows 6.4 mm and a 10×10
        // object allows 6 mm. The result is null when nothing is in range.
        return _cameraVisionObjects
            .Select(item => new { Item = item, Distance = (item.CenterMm - canvasPoint).Length })
            .Where(entry => entry.Distance <= Math.Max(6, Math.Min(entry.Item.WidthMm, entry.Item.HeightMm) * 0.32))
            .OrderBy(entry => entry.Distance)
            .Select(entry => entry.Item)
            .FirstOrDefault();
    }

    private bool ValidateVisionSourceSelection(IReadOnlyList<WorkspaceItem> selected, string action)
    {
        if (selected.Count == 0)
        {
            ShowCameraVisionFeedback("Seleziona prima il disegno da " + action + ", poi premi nuovamente il comando.");
            return false;
        }

        // A selection containing any locked item is refused before any transform is attempted.
        if (selected.Any(IsItemLocked))
        {
            LocalizedMessageBox.Show(this, "La selezione contiene elementi bloccati. Sbloccali prima di usare la visione camera.", "Visione camera", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    private bool ShouldAlignVisionRotation() => CameraVisionAlignRotationCheckBox?.IsChecked == true;

    private double GetVisionRotationDelta(IReadOnlyList<WorkspaceItem> source, CameraVisionObject target)
    {
        // The rotation is zero when alignment is switched off or the target's orientation is
        // unreliable. The first selected item's rotation is used as the source angle.
        if (!ShouldAlignVisionRotation() || !target.HasReliableOrientation)
            return 0;
        var sourceAngle = source.Count > 0 ? source[0].RotationDegrees : 0;
        return NormalizeVisionRotationDelta(
            target.AngleDegrees - sourceAngle,
            target.HasDirectedOrientation);
    }

    private double GetVisionBatchRotationDelta(
        CameraVisionObject reference,
        CameraVisionObject target,
        CameraVisionShapeMatch shapeMatch)
    {
        // Rotation is chosen in order of preference. If both objects have a directed orientation,
        // their angle difference is used with a 360° period. Otherwise a reliable shape match
        // supplies its own rotation. Failing that, two reliable axis-only orientations use a 180°
        // period, and anything else gives 0.
        if (!ShouldAlignVisionRotation())
            return 0;
        if (reference.HasDirectedOrientation &&
            target.HasDirectedOrientation)
        {
            return NormalizeVisionRotationDelta(
                target.AngleDegrees - reference.AngleDegrees,
                true);
        }

        if (shapeMatch.IsReliable)
            return shapeMatch.RotationDegrees;
        if (!reference.HasReliableOrientation ||
            !target.HasReliableOrientation)
            return 0;
        return NormalizeVisionRotationDelta(
            target.AngleDegrees - reference.AngleDegrees,
            false);
    }

    private static double NormalizeVisionRotationDelta(
        double delta,
        bool directedOrientation)
    {
        // A directed result falls in (-180, 180] and an undirected one in (-90, 90]. For example,
        // directed 270 becomes -90, undirected 135 becomes -45, and undirected -90 becomes 90.
        var limit = directedOrientation ? 180 : 90;
        var period = directedOrientation ? 360 : 180;
        while (delta > limit)
            delta -= period;
        while (delta <= -limit)
            delta += period;
        return delta;
    }

    private void CenterSelectionOnVisionObject(CameraVisionObject target)
    {
        var selected = GetSelectedItems();
        if (!ValidateVisionSourceSelection(selected, "centrare"))
        {
            return;
        }

        var sourceBounds = GetSelectionBounds();
        if (sourceBounds.IsEmpty)
        {
            return;
        }

        // A design that probably does not fit the object needs explicit confirmation; any answer
        // other than Yes cancels.
        if (!VisionDesignLikelyFits(sourceBounds, target) &&
            LocalizedMessageBox.Show(this,
                Loc.F("Dynamic.186", $"La selezione misura circa {Fmt(sourceBounds.Width)} × {Fmt(sourceBounds.Height)} mm, mentre l'oggetto {target.Number} misura {Fmt(target.WidthMm)} × {Fmt(target.HeightMm)} mm. Vuoi centrarla comunque?"),
                "Verifica dimensioni", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        var rotationDelta = GetVisionRotationDelta(selected, target);
        // The transform is tried on clones first, so the real items are never moved if the result
        // would leave the machine area.
        var preview = selected.Select(item => item.Clone()).ToList();
        ApplyVisionTransform(preview, GetRectCenter(sourceBounds), target.CenterMm, rotationDelta, false);
        if (!VisionItemsInsideMachine(preview))
        {
            LocalizedMessageBox.Show(this, "La selezione centrata uscirebbe dall'area macchina. Operazione annullata.", "Visione camera", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The undo snapshot is taken before the real items are mutated, so Undo restores their
        // pre-centring positions.
        SaveStateForUndo("CenterSelectionOnVisionObject");
        ApplyVisionTransform(selected, GetRectCenter(sourceBounds), target.CenterMm, rotationDelta, true);
        SetSelection(selected, selected.LastOrDefault());
        RefreshSelectionVisuals();
        UpdateInspector();
        UpdateOperationPanelUI();
        RefreshMainLaserJobPanel();
        QueueSkiaWorkspaceRenderRefresh();
        SetCameraVisionInteractionMode(CameraVisionInteractionMode.None);
        // Rotation is mentioned in the message only when the applied delta exceeds 0.01°.
        UpdateCameraVisionPanel($"Selezione centrata sull'oggetto {target.Number}{(Math.Abs(rotationDelta) > 0.01 ? " e allineata alla sua rotazione." : ".")}");
        UpdateStatus(CameraVisionHintTextBlock?.Text ?? "Selezione centrata tramite visione camera.");
    }

}
