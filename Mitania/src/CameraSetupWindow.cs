/*
 * Part of the camera setup window: it writes G-code that burns calibration targets at workspace
 * points, maps canvas millimetres to machine coordinates for the configured origin corner, and
 * runs a three-step wizard (source, lens, alignment) whose Next button is enabled by
 * UpdateNavigationState. Source controls are read into a cloned profile; changing a source setting
 * calls InvalidateSourceConnection, which stops the feed, drops captures and calibration, and
 * returns the wizard to an untested state. The _isLoadingControls flag is shared by every handler
 * here: while it is set, programmatic control updates do not trigger invalidation or offset
 * commits. On the last step the fine workspace offset is validated and committed, and a copy of
 * the working configuration becomes the dialog result.
 */
using System.Media;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using OpenCvSharp;
using Mitania.Localization;

namespace Mitania;

public partial class CameraSetupWindow : System.Windows.Window
{
    /// <summary>
    /// Burns one marker per entry of _alignmentWorkspacePoints. Each marker is a closed square
    /// outline plus a centred cross. The marker count comes from that list, not from the header
    /// text. Every segment goes through AppendMarkedLine, so the laser is switched off around each
    /// stroke.
    /// </summary>
    private string BuildGuidedPrecisionGCode(double powerPercent, double speed)
    {
        var builder = new StringBuilder();
        // Power is a percentage of MaxSValue, rounded and kept in [1, MaxSValue]. Example:
        // MaxSValue 1000 at 35% gives S350, and 0% gives S1. MaxSValue below 1 makes Math.Clamp
        // throw, because its minimum would then exceed its maximum.
        int power = Math.Clamp((int)Math.Round(_context.MaxSValue * powerPercent / 100.0), 1, _context.MaxSValue);
        double markerSide = CameraCalibrationEngine.GetAutomaticAlignmentMarkerSideMm(_context.WorkAreaWidthMm, _context.WorkAreaHeightMm);
        // With a 10 mm marker side, halfSide is 5 and crossArm is 2.4, so the cross spans 4.8 mm
        // inside the square.
        double halfSide = markerSide * 0.5;
        double crossArm = markerSide * 0.24;
        // Rapid feed in mm/min is held between 300 and 20000 whatever the context default is.
        double travel = Math.Clamp(_context.DefaultTravelSpeedMmMin, 300, 20000);

        builder.AppendLine("; Mitania - 9 riferimenti di precisione webcam");
        // G21 selects millimetres and G90 absolute coordinates, and M5 switches the laser off
        // before the first move.
        builder.AppendLine("G21");
        builder.AppendLine("G90");
        builder.AppendLine("M5");

        for (int index = 0; index < _alignmentWorkspacePoints.Count; index++)
        {
            var point = _alignmentWorkspacePoints[index];
            // Corners run a, b, c, d around the square, so the fourth segment d to a closes the
            // outline.
            var a = new Point2d(point.X - halfSide, point.Y - halfSide);
            var b = new Point2d(point.X + halfSide, point.Y - halfSide);
            var c = new Point2d(point.X + halfSide, point.Y + halfSide);
            var d = new Point2d(point.X - halfSide, point.Y + halfSide);

            AppendMarkedLine(builder, a, b, travel, speed, power);
            AppendMarkedLine(builder, b, c, travel, speed, power);
            AppendMarkedLine(builder, c, d, travel, speed, power);
            AppendMarkedLine(builder, d, a, travel, speed, power);
            AppendMarkedLine(builder, new Point2d(point.X - crossArm, point.Y), new Point2d(point.X + crossArm, point.Y), travel, speed, power);
            AppendMarkedLine(builder, new Point2d(point.X, point.Y - crossArm), new Point2d(point.X, point.Y + crossArm), travel, speed, power);
        }

        // The trailing M5, dwell and second M5 leave the laser off once the last stroke has
        // finished.
        builder.AppendLine("M5");
        builder.AppendLine("G4 P0.5");
        builder.AppendLine("M5");
        return builder.ToString();
    }

    /// <summary>
    /// Same square-and-cross marker as the guided version, but it iterates
    /// _automaticAlignmentWorkspacePoints and uses a slightly shorter cross (0.22 of the side). It
    /// also writes a comment line for each marker with its position in the list.
    /// </summary>
    private string BuildAutomaticAlignmentTargetGCode(double powerPercent, double speed)
    {
        var builder = new StringBuilder();
        int power = Math.Clamp((int)Math.Round(_context.MaxSValue * powerPercent / 100.0), 1, _context.MaxSValue);
        double markerSide = CameraCalibrationEngine.GetAutomaticAlignmentMarkerSideMm(_context.WorkAreaWidthMm, _context.WorkAreaHeightMm);
        double halfSide = markerSide * 0.5;
        double crossArm = markerSide * 0.22;
        double travel = Math.Clamp(_context.DefaultTravelSpeedMmMin, 300, 20000);

        builder.AppendLine("; Mitania - calibrazione webcam automatica 3x3");
        builder.AppendLine("; Ogni riferimento e' un quadrato con croce centrale per il riconoscimento automatico.");
        builder.AppendLine($"; Area calibrata: {Fmt(_context.WorkAreaWidthMm)} x {Fmt(_context.WorkAreaHeightMm)} mm");
        builder.AppendLine("G21");
        builder.AppendLine("G90");
        builder.AppendLine("M5");

        for (int index = 0; index < _automaticAlignmentWorkspacePoints.Count; index++)
        {
            var point = _automaticAlignmentWorkspacePoints[index];
            builder.AppendLine($"; Riferimento automatico {index + 1}/{_automaticAlignmentWorkspacePoints.Count}");
            var a = new Point2d(point.X - halfSide, point.Y - halfSide);
            var b = new Point2d(point.X + halfSide, point.Y - halfSide);
            var c = new Point2d(point.X + halfSide, point.Y + halfSide);
            var d = new Point2d(point.X - halfSide, point.Y + halfSide);
            AppendMarkedLine(builder, a, b, travel, speed, power);
            AppendMarkedLine(builder, b, c, travel, speed, power);
            AppendMarkedLine(builder, c, d, travel, speed, power);
            AppendMarkedLine(builder, d, a, travel, speed, power);
            AppendMarkedLine(builder, new Point2d(point.X - crossArm, point.Y), new Point2d(point.X + crossArm, point.Y), travel, speed, power);
            AppendMarkedLine(builder, new Point2d(point.X, point.Y - crossArm), new Point2d(point.X, point.Y + crossArm), travel, speed, power);
        }

        builder.AppendLine("M5");
        builder.AppendLine("G4 P0.5");
        builder.AppendLine("M5");
        return builder.ToString();
    }

    /// <summary>
    /// Burns only a cross at each alignment point, with no square. The arm is 1.2% of the shorter
    /// work-area side, held between 3.5 and 7 mm. Example: 300x200 gives 2.4, raised to 3.5;
    /// 800x600 gives 7.2, lowered to 7.0; 400x400 gives 4.8.
    /// </summary>
    private string BuildAlignmentTargetGCode(double powerPercent, double speed)
    {
        var builder = new StringBuilder();
        int power = Math.Clamp((int)Math.Round(_context.MaxSValue * powerPercent / 100.0), 1, _context.MaxSValue);
        double crossArm = Math.Clamp(Math.Min(_context.WorkAreaWidthMm, _context.WorkAreaHeightMm) * 0.012, 3.5, 7.0);
        double travel = Math.Clamp(_context.DefaultTravelSpeedMmMin, 300, 20000);

        builder.AppendLine("; Mitania - bersagli allineamento fotocamera 3x3");
        builder.AppendLine("; Usare materiale di scarto, verificare la cornice e presidiare la macchina.");
        builder.AppendLine($"; Area calibrata: {Fmt(_context.WorkAreaWidthMm)} x {Fmt(_context.WorkAreaHeightMm)} mm");
        builder.AppendLine($"; Tipo laser: {LaserSpeedUnits.NormalizeLaserType(_context.LaserType)}");
        builder.AppendLine("G21");
        builder.AppendLine("G90");
        builder.AppendLine("M5");
        for (int index = 0; index < _alignmentWorkspacePoints.Count; index++)
        {
            var point = _alignmentWorkspacePoints[index];
            // AlignmentTargetNames needs at least as many entries as _alignmentWorkspacePoints, or
            // the indexer throws.
            builder.AppendLine($"; Bersaglio {index + 1}: {AlignmentTargetNames[index]}");
            AppendMarkedLine(builder, new Point2d(point.X - crossArm, point.Y), new Point2d(point.X + crossArm, point.Y), travel, speed, power);
            AppendMarkedLine(builder, new Point2d(point.X, point.Y - crossArm), new Point2d(point.X, point.Y + crossArm), travel, speed, power);
        }

        builder.AppendLine("M5");
        // No parking move follows the burn; the user moves the gantry away before the camera
        // captures.
        builder.AppendLine("; Nessun parcheggio automatico: il ponte verra' spostato dall'utente prima delle due acquisizioni");
        builder.AppendLine("G4 P0.3");
        builder.AppendLine("M5");
        return builder.ToString();
    }

    /// <summary>
    /// Emits one burned segment. Both endpoints are converted from canvas to machine coordinates,
    /// the head moves to the start with G0 with the laser off, and it cuts to the end at the given
    /// feed and power. The laser is switched off again afterwards, so no rapid move between
    /// segments runs with the beam on.
    /// </summary>
    private void AppendMarkedLine(StringBuilder builder, Point2d canvasStart, Point2d canvasEnd, double travel, double speed, int power)
    {
        Point2d start = CanvasToMachine(canvasStart);
        Point2d end = CanvasToMachine(canvasEnd);
        // Only a DefaultLaserMode equal to "M3" (ignoring case) selects M3; any other value,
        // including null, selects M4.
        string laserOn = string.Equals(_context.DefaultLaserMode, "M3", StringComparison.OrdinalIgnoreCase) ? "M3" : "M4";

        builder.AppendLine("M5");
        builder.AppendLine($"G0 X{Fmt(start.X)} Y{Fmt(start.Y)} F{Fmt(travel)}");
        // For CO2 lasers the power and laser-on command ride on the G1 line itself. Other laser
        // types get a separate laser-on line with S before the G1 move.
        if (LaserSpeedUnits.IsCo2(_context.LaserType))
        {
            builder.AppendLine($"G1 X{Fmt(end.X)} Y{Fmt(end.Y)} F{Fmt(speed)} S{power} {laserOn}");
        }
        else
        {
            builder.AppendLine($"{laserOn} S{power}");
            builder.AppendLine($"G1 X{Fmt(end.X)} Y{Fmt(end.Y)} F{Fmt(speed)}");
        }
        builder.AppendLine("M5");
    }

    /// <summary>
    /// Both coordinates are first clamped into the work area, so marker edges beyond a border are
    /// pinned to it. OriginIndex is clamped to 0..3, so values above 3 act as 3 and negatives as 0.
    /// Example on a 400x300 area, canvas (50, 20): origin 0 gives (50, 280), 1 gives (50, 20), 2
    /// gives (350, 280) and 3 gives (350, 20).
    /// </summary>
    private Point2d CanvasToMachine(Point2d point)
    {
        double x = Math.Clamp(point.X, 0d, _context.WorkAreaWidthMm);
        double y = Math.Clamp(point.Y, 0d, _context.WorkAreaHeightMm);
        return Math.Clamp(_context.OriginIndex, 0, 3) switch
        {
            1 => new Point2d(x, y),
            2 => new Point2d(_context.WorkAreaWidthMm - x, _context.WorkAreaHeightMm - y),
            3 => new Point2d(_context.WorkAreaWidthMm - x, y),
            _ => new Point2d(x, _context.WorkAreaHeightMm - y)
        };
    }

    /// <summary>
    /// Does nothing on the first step, so the index never goes below 0.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStep > 0)
        {
            ShowStep(_currentStep - 1);
        }
    }

    /// <summary>
    /// Steps 0 and 1 just advance. On step 2 the click saves: it commits the offset text boxes
    /// first and stops, keeping the window open, if they are invalid. Then it copies overlay
    /// settings, normalizes, and closes with ResultConfiguration set from Clone().
    /// </summary>
    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStep < 2)
        {
            ShowStep(_currentStep + 1);
            return;
        }

        if (!TryCommitWorkspaceOffsetFromControls(showMessage: true))
        {
            return;
        }
        _workingConfiguration.OverlayOpacity = OverlayOpacitySlider.Value;
        _workingConfiguration.LiveOverlay = LiveOverlayCheckBox.IsChecked == true;
        _workingConfiguration.Normalize();
        ResultConfiguration = _workingConfiguration.Clone();
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Closing with DialogResult false leaves ResultConfiguration unset by this handler.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Shows the page for the clamped step index 0..2. MountPage and FinishPage stay collapsed on
    /// every step. On the alignment step it refreshes capture state, progress, offsets and markers;
    /// on the others it resets zoom and clears the marker overlay. It finishes with
    /// UpdateNavigationState so Next matches the new step.
    /// </summary>
    private void ShowStep(int step)
    {
        _currentStep = Math.Clamp(step, 0, 2);
        SourcePage.Visibility = _currentStep == 0 ? Visibility.Visible : Visibility.Collapsed;
        MountPage.Visibility = Visibility.Collapsed;
        LensPage.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        AlignmentPage.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        FinishPage.Visibility = Visibility.Collapsed;

        // The indicator whose index equals the current step gets the active colours, chosen
        // separately for the light and dark themes.
        Button[] indicators = [Step1Indicator, Step2Indicator, Step3Indicator];
        for (int index = 0; index < indicators.Length; index++)
        {
            bool active = index == _currentStep;
            indicators[index].Background = _context.IsLightTheme
                ? new SolidColorBrush(active ? Color.FromRgb(214, 234, 248) : Color.FromRgb(225, 231, 238))
                : new SolidColorBrush(active ? Color.FromRgb(24, 105, 161) : Color.FromRgb(42, 52, 64));
            indicators[index].BorderBrush = _context.IsLightTheme
                ? new SolidColorBrush(active ? Color.FromRgb(59, 140, 192) : Color.FromRgb(174, 192, 209))
                : new SolidColorBrush(active ? Color.FromRgb(93, 183, 241) : Color.FromRgb(69, 85, 105));
        }

        StepCounterText.Text = Loc.F("Direct.020", $"Passo {_currentStep + 1} di 3");
        BackButton.IsEnabled = _currentStep > 0;
        BackButton.Visibility = _currentStep == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The Next label reflects where the click leads: lens correction from step 0, alignment
        // from step 1, save on step 2.
        NextButton.Content = _currentStep == 2 ? Loc.T("Salva calibrazione") : _currentStep == 0 ? Loc.T("Correggi lente") : Loc.T("Vai all'allineamento");
        if (_currentStep == 2)
        {
            UpdateAlignmentCaptureControls();
            UpdateAlignmentProgress();
            UpdateWorkspaceOffsetControls(rewriteTextBoxes: true);
            RedrawPreviewMarkers();
        }
        else
        {
            ResetPreviewZoom();
            PreviewMarkerCanvas.Children.Clear();
        }
        UpdateNavigationState();
    }

    private void UpdateNavigationState()
    {
        // Step 0 needs a successful connection test or an already fully calibrated profile. Step 1
        // needs a lens calibration that was not skipped. Step 2 needs an alignment valid for the
        // current work area.
        bool canContinue = _currentStep switch
        {
            0 => _connectionTested || _workingConfiguration.IsFullyCalibrated,
            1 => _workingConfiguration.HasLensCalibration && !_workingConfiguration.LensCorrectionSkipped,
            2 => IsAlignmentValidForCurrentArea(),
            _ => false
        };
        NextButton.IsEnabled = canContinue;
    }

    private bool IsAlignmentValidForCurrentArea()
    {
        // The quality threshold depends on whether a fine correction exists. With one, the maximum
        // error must not exceed the automatic limit; without one, the RMS error must be at most
        // 3.0 mm.
        bool qualityIsAcceptable = _workingConfiguration.HasAlignmentFineCorrection
            ? _workingConfiguration.AlignmentMaxErrorMm <= GetAutomaticAlignmentMaximumBaseErrorMm()
            : _workingConfiguration.AlignmentRmsErrorMm <= 3.0;
        // The calibrated area must match the current one within 0.01 mm. A calibration made for
        // 400x300 therefore stops being valid once the area becomes 400x400.
        return _workingConfiguration.HasAlignmentCalibration
            && Math.Abs(_workingConfiguration.CalibratedWorkAreaWidthMm - _context.WorkAreaWidthMm) <= 0.01
            && Math.Abs(_workingConfiguration.CalibratedWorkAreaHeightMm - _context.WorkAreaHeightMm) <= 0.01
            && qualityIsAcceptable;
    }

    private void UpdateLensProgress()
    {
        // The bar is capped at the recommended sample count, so extra samples do not overflow it.
        LensSampleProgressBar.Value = Math.Min(CameraCalibrationEngine.RecommendedLensSamples, _lensSamples.Count);
        // The stored RMS is shown only when a usable lens calibration exists and no new samples
        // have been collected. As soon as sampling starts, the sample count is shown instead.
        LensSampleText.Text = _workingConfiguration.HasLensCalibration && !_workingConfiguration.LensCorrectionSkipped && _lensSamples.Count == 0
            ? $"Calibrazione ottica ArUco già presente · RMS {_workingConfiguration.LensRmsErrorPixels:0.000} px"
            : $"{_lensSamples.Count} di {CameraCalibrationEngine.RecommendedLensSamples} campioni ArUco consigliati · minimo {CameraCalibrationEngine.MinimumLensSamples}";
    }

    private void UpdateAlignmentProgress()
    {
        AlignmentPointProgressBar.Value = _alignmentImagePoints.Count;
        // Calculation is possible only once one image point exists for every workspace point.
        CalculateAlignmentButton.IsEnabled = _alignmentImagePoints.Count == _alignmentWorkspacePoints.Count;
        if (_alignmentImagePoints.Count < _alignmentWorkspacePoints.Count)
        {
            // While a frame is frozen, the next target name is indexed by the number of points
            // already picked. For example, with 3 picked it shows 4/9 and AlignmentTargetNames[3].
            AlignmentPointText.Text = _alignmentFrozen
                ? $"Prossimo punto {_alignmentImagePoints.Count + 1}/9: {AlignmentTargetNames[_alignmentImagePoints.Count].ToUpperInvariant()}"
                : "Acquisisci la parte alta e quella bassa, oppure usa un solo fotogramma se tutti i nove bersagli sono già visibili.";
        }
        else
        {
            AlignmentPointText.Text = Loc.T("Tutti i nove punti sono selezionati. Ora calcola l'allineamento.");
        }
        UpdateNavigationState();
    }

    /// <summary>
    /// Runs after the frame source has opened. It writes the device index and backend actually used
    /// back into requested, which mutates the caller's profile, and selects the matching entry in
    /// the camera list. Network sources, or an actual index below 0, leave everything unchanged and
    /// return an empty string.
    /// </summary>
    private string ApplyResolvedCameraDevice(CameraProfileConfiguration requested)
    {
        if (string.Equals(requested.SourceKind, "network", StringComparison.OrdinalIgnoreCase)
            || _frameSource.ActualDeviceIndex < 0)
        {
            return string.Empty;
        }

        int requestedIndex = requested.DeviceIndex;
        string requestedName = requested.DeviceName;
        requested.DeviceIndex = _frameSource.ActualDeviceIndex;
        requested.PreferredBackend = _frameSource.ActualBackendKind;
        // The preferred match is a real (non-compatibility) descriptor with the same index and
        // backend.
        var resolvedDescriptor = CameraComboBox.Items.OfType<CameraDeviceDescriptor>()
            .FirstOrDefault(device => device.Index == requested.DeviceIndex
                && string.Equals(device.Backend, requested.PreferredBackend, StringComparison.OrdinalIgnoreCase)
                && !IsCompatibilityCameraName(device.Name));
        if (resolvedDescriptor is null && string.Equals(requested.PreferredBackend, "dshow", StringComparison.OrdinalIgnoreCase))
        {
            resolvedDescriptor = CameraComboBox.Items.OfType<CameraDeviceDescriptor>()
                .FirstOrDefault(device => device.Index == requested.DeviceIndex
                    && string.Equals(device.Backend, "dshow", StringComparison.OrdinalIgnoreCase)
                    && !IsCompatibilityCameraName(device.Name));
        }
        if (resolvedDescriptor is not null)
        {
            requested.DeviceName = resolvedDescriptor.Name;
            SelectCameraDescriptorWithoutInvalidating(resolvedDescriptor);
        }
        else
        {
            // Without a matching descriptor, a real requested name is kept. Otherwise a
            // compatibility name is chosen: "msmf" (compared with exact case) maps to the phone
            // entry, any other backend to automatic detection.
            if (!string.IsNullOrWhiteSpace(requestedName) && !IsCompatibilityCameraName(requestedName))
            {
                requested.DeviceName = requestedName;
            }
            else
            {
                requested.DeviceName = requested.PreferredBackend == "msmf" ? "Windows / telefono" : "Rilevamento automatico";
            }
            // Picks the compatibility entry for the resolved backend, falling back to the one with
            // backend "auto". If neither exists, the list selection is left as it was.
            var compatibilityDescriptor = CameraComboBox.Items.OfType<CameraDeviceDescriptor>()
                .FirstOrDefault(device => IsCompatibilityCameraName(device.Name) && string.Equals(device.Backend, requested.PreferredBackend, StringComparison.OrdinalIgnoreCase));
            compatibilityDescriptor ??= CameraComboBox.Items.OfType<CameraDeviceDescriptor>()
                .FirstOrDefault(device => IsCompatibilityCameraName(device.Name) && string.Equals(device.Backend, "auto", StringComparison.OrdinalIgnoreCase));
            if (compatibilityDescriptor is not null)
            {
                SelectCameraDescriptorWithoutInvalidating(compatibilityDescriptor);
            }
        }

        // The message is returned only when the source fell back automatically or the index
        // changed. The number shown is one-based: actual index 1 is reported as camera 2.
        return _frameSource.UsedAutomaticDeviceFallback || requested.DeviceIndex != requestedIndex
            ? $" Mitania ha risolto automaticamente la sorgente reale come fotocamera {requested.DeviceIndex + 1} tramite {_frameSource.ActualBackend}."
            : string.Empty;
    }

    /// <summary>
    /// Raises _isLoadingControls around the selection change so that handlers which check it, such
    /// as CameraSetting_Changed, return early instead of invalidating the connection. It restores
    /// the previous value rather than false, so an outer guard stays in force.
    /// </summary>
    private void SelectCameraDescriptorWithoutInvalidating(CameraDeviceDescriptor descriptor)
    {
        bool previous = _isLoadingControls;
        _isLoadingControls = true;
        try
        {
            CameraComboBox.SelectedItem = descriptor;
        }
        finally
        {
            _isLoadingControls = previous;
        }
    }

    /// <summary>
    /// These two names mark the generic placeholder entries rather than a specific camera.
    /// </summary>
    private static bool IsCompatibilityCameraName(string name) =>
        string.Equals(name, "Rilevamento automatico", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "Windows / telefono", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Starts from a clone of the working configuration, so calibration and other fields carry
    /// over. Only source fields whose control has a valid selection are overwritten; the rest keep
    /// their previous values. The phone radio maps to "device", because only the network radio is
    /// checked here.
    /// </summary>
    private CameraProfileConfiguration ReadSourceConfigurationFromControls()
    {
        var profile = _workingConfiguration.Clone();
        profile.SourceKind = NetworkCameraRadio.IsChecked == true ? "network" : "device";
        if (CameraComboBox.SelectedItem is CameraDeviceDescriptor device)
        {
            profile.DeviceIndex = device.Index;
            profile.DeviceName = device.Name;
            profile.PreferredBackend = device.Backend;
        }

        profile.NetworkStreamUrl = NetworkUrlTextBox.Text.Trim();
        if (ResolutionComboBox.SelectedItem is ResolutionChoice resolution)
        {
            profile.CaptureWidth = resolution.Width;
            profile.CaptureHeight = resolution.Height;
        }
        if (FpsComboBox.SelectedItem is int fps)
        {
            profile.CaptureFps = fps;
        }

        if (RotationComboBox.SelectedItem is RotationChoice rotation)
        {
            profile.RotationDegrees = rotation.Degrees;
        }
        profile.FlipHorizontal = FlipHorizontalCheckBox.IsChecked == true;
        profile.FlipVertical = FlipVerticalCheckBox.IsChecked == true;
        profile.LockFocusAndExposure = LockControlsCheckBox.IsChecked == true;
        profile.AutoBrightnessCorrection = AutoBrightnessCheckBox.IsChecked == true;
        profile.Normalize();
        return profile;
    }

    /// <summary>
    /// Skips events raised during initialization or programmatic loading, and those that arrive
    /// before the camera list exists.
    /// </summary>
    private void SourceType_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || _isLoadingControls || CameraComboBox is null)
        {
            return;
        }
        UpdateSourceGuidance();
        InvalidateSourceConnection();
    }

    private void UpdateSourceGuidance()
    {
        // Phone mode is a device source with guidance and a settings shortcut. Network mode hides
        // the device picker and shows the URL box instead.
        bool phoneMode = PhoneCameraRadio.IsChecked == true;
        bool networkMode = NetworkCameraRadio.IsChecked == true;
        CameraComboBox.Visibility = networkMode ? Visibility.Collapsed : Visibility.Visible;
        RefreshCamerasButton.Visibility = networkMode ? Visibility.Collapsed : Visibility.Visible;
        NetworkUrlLabel.Visibility = networkMode ? Visibility.Visible : Visibility.Collapsed;
        NetworkUrlTextBox.Visibility = networkMode ? Visibility.Visible : Visibility.Collapsed;
        OpenMobileSettingsButton.Visibility = phoneMode ? Visibility.Visible : Visibility.Collapsed;

        if (phoneMode)
        {
            SourceGuidanceText.Text = Loc.T("Android su Windows 11: collega il telefono con Collegamento a Windows, poi vai in Impostazioni > Bluetooth e dispositivi > Dispositivi mobili > Gestisci dispositivi e attiva “Usa come fotocamera connessa”. Torna qui, premi Aggiorna e seleziona il telefono; se non ha un nome, prova le voci “Windows / telefono”. Per iPhone o Android non compatibili usa un'app che crei una webcam virtuale in Windows, oppure la modalità MJPEG/RTSP qui accanto. Blocca orientamento, zoom, fuoco ed esposizione e alimenta il telefono durante l'uso.");
        }
        else if (networkMode)
        {
            SourceGuidanceText.Text = Loc.T("Inserisci l'indirizzo video locale fornito dall'app del telefono o dalla camera IP. Sono supportati i flussi che OpenCV/FFmpeg riesce ad aprire, normalmente MJPEG e RTSP. Evita servizi cloud: per precisione e affidabilità usa la stessa rete locale.");
        }
        else
        {
            SourceGuidanceText.Text = Loc.T("Collega la webcam direttamente al PC. Mitania prova prima il dispositivo selezionato e, se l'indice comunicato da Windows non coincide, cerca automaticamente la sorgente video reale. Chiudi Fotocamera e gli altri programmi che possono usare la webcam, come software laser, Teams e browser, prima della prova: una webcam USB normalmente può essere usata da una sola applicazione alla volta.");
        }
    }

    /// <summary>
    /// Unlike the other source settings, auto brightness only updates the flag and does not force a
    /// reconnection.
    /// </summary>
    private void AutoBrightnessCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || _isLoadingControls || _workingConfiguration is null)
        {
            return;
        }
        _workingConfiguration.AutoBrightnessCorrection = AutoBrightnessCheckBox.IsChecked == true;
    }

    private void CameraSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || _isLoadingControls || _workingConfiguration is null)
        {
            return;
        }
        InvalidateSourceConnection();
    }

    /// <summary>
    /// Returns the wizard to an untested state. It stops the feed, disposes and nulls the three
    /// captured frames, and clears picked points and lens samples. It then rebuilds the working
    /// configuration from the controls and clears its calibration, so lens and alignment work is
    /// lost. The UI refresh at the end disables Next on the source step until the connection is
    /// tested again.
    /// </summary>
    private void InvalidateSourceConnection()
    {
        _connectionTested = false;
        _calibrationResolutionChanged = false;
        _frameSource.Stop();
        _lastPreviewSequence = 0;
        _alignmentFrozen = false;
        _alignmentFrame?.Dispose();
        _alignmentTopViewFrame?.Dispose();
        _alignmentBottomViewFrame?.Dispose();
        _alignmentFrame = null;
        _alignmentTopViewFrame = null;
        _alignmentBottomViewFrame = null;
        _activeAlignmentView = AlignmentCapturedView.None;
        _alignmentImagePoints.Clear();
        _lensSamples.Clear();
        _lensSampleDescriptors.Clear();
        ResetPreviewZoom();
        _workingConfiguration = ReadSourceConfigurationFromControls();
        _workingConfiguration.ClearCalibration();
        ConnectionStatusText.Text = Loc.T("Impostazione modificata: prova nuovamente il collegamento.");
        PreviewStatusText.Text = Loc.T("Camera da riconnettere.");
        AlignmentCaptureStatusText.Text = Loc.T("Nessuna vista acquisita.");
        UpdateLensProgress();
        UpdateAlignmentCaptureControls();
        UpdateAlignmentProgress();
        UpdateNavigationState();
    }

    private void RefreshCamerasButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshCameraList();
    }

    private void OpenMobileSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // ms-settings URIs open only through the shell, hence UseShellExecute. Any launch
            // failure is caught and replaced by manual instructions.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:mobile-devices")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            LocalizedMessageBox.Show(this, "Apri manualmente Impostazioni > Bluetooth e dispositivi > Dispositivi mobili.", "Fotocamera telefono", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OpenCameraPrivacyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-webcam") { UseShellExecute = true });
        }
        catch
        {
            LocalizedMessageBox.Show(this, "Apri manualmente Impostazioni > Privacy e sicurezza > Fotocamera e consenti l'accesso alle app desktop.", "Autorizzazioni fotocamera", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void MountConfirmedCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateNavigationState();
    }

    private void AllowLensFallbackCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateNavigationState();
    }

    /// <summary>
    /// Commits silently while typing; invalid text leaves the stored offset unchanged. The text
    /// boxes are not rewritten, so the user's input is not overwritten mid-edit.
    /// </summary>
    private void WorkspaceOffsetTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized || _isLoadingControls || _workingConfiguration is null)
        {
            return;
        }
        TryCommitWorkspaceOffsetFromControls(showMessage: false);
        UpdateWorkspaceOffsetControls(rewriteTextBoxes: false);
        UpdateNavigationState();
    }

    /// <summary>
    /// The boxes are rewritten under the loading guard inside SetWorkspaceOffsetTextBoxes, so the
    /// resulting TextChanged events do not commit again.
    /// </summary>
    private void ResetWorkspaceOffsetButton_Click(object sender, RoutedEventArgs e)
    {
        _workingConfiguration.ClearWorkspaceFineOffset();
        SetWorkspaceOffsetTextBoxes();
        UpdateWorkspaceOffsetControls(rewriteTextBoxes: true);
        UpdateNavigationState();
    }

    private void SetWorkspaceOffsetTextBoxes()
    {
        // The boxes can be null before the window content is built; nothing is written then.
        if (WorkspaceOffsetXTextBox is null || WorkspaceOffsetYTextBox is null)
        {
            return;
        }
        bool previous = _isLoadingControls;
        _isLoadingControls = true;
        try
        {
            // The "0.###" format keeps at most three decimals in the current culture. For example,
            // 0.12345 becomes "0.123", or "0,123" with a comma decimal separator.
            WorkspaceOffsetXTextBox.Text = _workingConfiguration.WorkspaceOffsetXmm.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
            WorkspaceOffsetYTextBox.Text = _workingConfiguration.WorkspaceOffsetYmm.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        }
        finally
        {
            _isLoadingControls = previous;
        }
    }

    /// <summary>
    /// Returns true without reading when the boxes do not exist yet. Without an alignment
    /// calibration, the offset is cleared and treated as valid. Otherwise both values must parse,
    /// be finite and lie within plus or minus WorkspaceFineOffsetLimitMm. On failure the
    /// configuration is left untouched and false is returned, which makes NextButton_Click abort
    /// the save.
    /// </summary>
    private bool TryCommitWorkspaceOffsetFromControls(bool showMessage)
    {
        if (WorkspaceOffsetXTextBox is null || WorkspaceOffsetYTextBox is null)
        {
            return true;
        }

        if (!_workingConfiguration.HasAlignmentCalibration)
        {
            _workingConfiguration.ClearWorkspaceFineOffset();
            return true;
        }

        if (!TryReadDouble(WorkspaceOffsetXTextBox.Text, out double offsetX)
            || !TryReadDouble(WorkspaceOffsetYTextBox.Text, out double offsetY)
            || !double.IsFinite(offsetX)
            || !double.IsFinite(offsetY)
            || Math.Abs(offsetX) > WorkspaceFineOffsetLimitMm
            || Math.Abs(offsetY) > WorkspaceFineOffsetLimitMm)
        {
            if (showMessage)
            {
                LocalizedMessageBox.Show(
                    this,
                    Loc.F("Dynamic.260", $"Inserisci offset X/Y validi tra -{WorkspaceFineOffsetLimitMm:0.#} e +{WorkspaceFineOffsetLimitMm:0.#} mm."),
                    "Offset fine piano",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            return false;
        }

        // Both offsets are assigned together only after both pass, so a single invalid box never
        // half-updates the configuration.
        _workingConfiguration.WorkspaceOffsetXmm = offsetX;
        _workingConfiguration.WorkspaceOffsetYmm = offsetY;
        _workingConfiguration.Normalize();
        return true;
    }
}
