/*
 * Handles camera device selection, the connection test, the live preview, the image-quality check,
 * switching between calibration modes, and the printable ArUco board controls of the camera setup
 * window. RefreshCameraList picks the device that best matches the saved configuration.
 * TestCameraButton_Click starts _frameSource, waits for a settled first frame and only then
 * commits the requested settings; PreviewTimer_Tick then keeps rendering frames and storing the
 * latest oriented one in _lastOrientedFrame, which AnalyzeImageButton_Click reads. The board
 * handlers share _isUpdatingChessboardControls so preset and text-box changes don't trigger each
 * other, and both printing and saving validate through TryReadChessboardArea and
 * CameraChessboardPrintService.TryCreateLayout.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;
using Microsoft.Win32;
using Mitania.Localization;

using MediaColor = System.Windows.Media.Color;
using MediaMatrix = System.Windows.Media.Matrix;
using MediaPoint = System.Windows.Point;
using DrawingPen = System.Windows.Media.Pen;
using DrawingsSkia = SkiaSharp;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using TextDataFormat = System.Windows.TextDataFormat;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Path = System.IO.Path;

namespace Mitania;

public partial class CameraSetupWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector
{
    /// <summary>
    /// Tries a chain of matches from most to least specific, and the first hit wins: compatibility
    /// name on its backend, exact name plus preferred backend, name only, a compatibility recovery
    /// entry, index plus preferred backend, index on "dshow", then simply the first device. For
    /// example, with a saved name no longer listed and index 1, it ends at index 1 on the preferred
    /// backend if present. An empty list leaves the selection null.
    /// </summary>
    private void RefreshCameraList()
    {
        int desiredIndex = _workingConfiguration.DeviceIndex;
        string desiredName = _workingConfiguration.DeviceName;
        bool previousLoad = _isLoadingControls;
        // The flag stays raised while the list and the selection are assigned, and the earlier
        // value is restored in finally rather than false, so a call made during an outer load does
        // not clear the outer load's flag.
        _isLoadingControls = true;
        var devices = CameraDeviceCatalog.EnumerateLocalDevices();
        try
        {
            CameraComboBox.ItemsSource = devices;

            CameraDeviceDescriptor selected = null;

            // A compatibility-camera name is matched by that naming plus backend, not by exact
            // name; a preferred backend of "msmf" is kept and every other value maps to "auto".
            if (IsCompatibilityCameraName(desiredName))
            {
                string compatibilityBackend = string.Equals(_workingConfiguration.PreferredBackend, "msmf", StringComparison.OrdinalIgnoreCase) ? "msmf" : "auto";
                selected = devices.FirstOrDefault(device =>
                    string.Equals(device.Backend, compatibilityBackend, StringComparison.OrdinalIgnoreCase) &&
                    IsCompatibilityCameraName(device.Name));
            }

            if (selected is null)
            {
                selected = devices.FirstOrDefault(device =>
                    !string.IsNullOrWhiteSpace(desiredName) &&
                    string.Equals(device.Name, desiredName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(device.Backend, _workingConfiguration.PreferredBackend, StringComparison.OrdinalIgnoreCase));
            }

            // Compatibility names are excluded here, so they resolve only through the
            // backend-aware steps before and after this one.
            if (selected is null)
            {
                selected = devices.FirstOrDefault(device =>
                    !string.IsNullOrWhiteSpace(desiredName) &&
                    !IsCompatibilityCameraName(desiredName) &&
                    string.Equals(device.Name, desiredName, StringComparison.OrdinalIgnoreCase));
            }

            // A named device that has disappeared falls back to a compatibility entry on "msmf" or
            // "auto" before any index-based guess is tried.
            if (selected is null && !string.IsNullOrWhiteSpace(desiredName))
            {
                string recoveryBackend = string.Equals(_workingConfiguration.PreferredBackend, "msmf", StringComparison.OrdinalIgnoreCase) ? "msmf" : "auto";
                selected = devices.FirstOrDefault(device =>
                    IsCompatibilityCameraName(device.Name) &&
                    string.Equals(device.Backend, recoveryBackend, StringComparison.OrdinalIgnoreCase));
            }

            if (selected is null)
            {
                selected = devices.FirstOrDefault(device =>
                    device.Index == desiredIndex &&
                    string.Equals(device.Backend, _workingConfiguration.PreferredBackend, StringComparison.OrdinalIgnoreCase));
            }

            if (selected is null)
            {
                selected = devices.FirstOrDefault(device => device.Index == desiredIndex && device.Backend == "dshow");
            }

            // Last resort; null when no devices were enumerated, which leaves the combo box with
            // no selection.
            if (selected is null)
            {
                selected = devices.FirstOrDefault();
            }

            CameraComboBox.SelectedItem = selected;
        }
        finally
        {
            _isLoadingControls = previousLoad;
        }
    }


    /// <summary>
    /// Opens the source with the settings currently in the controls and waits for a usable frame.
    /// Only on success does it show that frame and replace _workingConfiguration; any exception
    /// stops the source and marks the connection untested. The button is disabled for the whole
    /// attempt so clicks cannot start overlapping tests.
    /// </summary>
    private async void TestCameraButton_Click(object sender, RoutedEventArgs e)
    {
        TestCameraButton.IsEnabled = false;
        ConnectionStatusText.Foreground = FindBrush("Muted", MediaColor.FromRgb(158, 172, 189));
        ConnectionStatusText.Text = Loc.T("Apertura della sorgente video...");

        try
        {
            CameraProfileConfiguration requested = ReadSourceConfigurationFromControls();
            await _frameSource.StartAsync(requested, default(CancellationToken));

            Mat firstFrame = null;
            long sequence = 0;
            DateTime validationStartedUtc = DateTime.UtcNow;
            // Frames that arrive before a settling delay are thrown away: 1450 ms when focus and
            // exposure are locked, 700 ms otherwise, inside a 6 s overall deadline. With 90 ms
            // polling and locking on, frames keep being discarded until about 1.45 s have passed.
            DateTime notBeforeUtc = validationStartedUtc.AddMilliseconds(requested.LockFocusAndExposure ? 1450 : 700);
            DateTime deadline = validationStartedUtc.AddSeconds(6);
            // Closing the window ends the wait early; firstFrame then stays null and the timeout
            // error below is raised.
            while (DateTime.UtcNow < deadline && !_isClosing)
            {
                if (_frameSource.TryGetLatestFrame(out Mat candidate, out sequence))
                {
                    if (DateTime.UtcNow >= notBeforeUtc)
                    {
                        firstFrame = candidate;
                        break;
                    }

                    // Early candidates are disposed here because the loop keeps no reference to
                    // them.
                    candidate.Dispose();
                }

                await Task.Delay(90);
            }

            if (firstFrame is null)
            {
                // The source's own last error is preferred over the generic six-second message.
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(_frameSource.LastError)
                    ? "La camera si è aperta ma non ha consegnato alcun fotogramma entro sei secondi."
                    : _frameSource.LastError);
            }

            using (firstFrame)
            using (Mat oriented = CameraCalibrationEngine.ApplyOrientation(firstFrame, requested))
            {
                if (oriented.Empty())
                {
                    throw new InvalidOperationException("Il fotogramma ricevuto non è valido.");
                }

                // A clone is stored because oriented is disposed at the end of this using block;
                // the previously stored frame is released first.
                _lastOrientedFrame?.Dispose();
                _lastOrientedFrame = oriented.Clone();
                using Mat display = CameraCalibrationEngine.BuildDisplayFrame(oriented, requested);

                PreviewImage.Source = CameraCalibrationEngine.ToBitmapSource(display);
                PreviewPlaceholder.Visibility = Visibility.Collapsed;
                PreviewResolutionText.Text = $"{oriented.Width} × {oriented.Height}";
            }

            string resolvedIdentity = ApplyResolvedCameraDevice(requested);
            _workingConfiguration = requested;
            // A lens calibration only holds for the exact frame size it was computed at. If there
            // is no stored frame, or its width or height differs, it is cleared; for example, a
            // calibration at 1920 × 1080 is dropped when the camera now delivers 1280 × 720, and
            // the status line says so.
            _calibrationResolutionChanged = _workingConfiguration.HasLensCalibration &&
                (_lastOrientedFrame is null ||
                 _workingConfiguration.CalibrationImageWidth != _lastOrientedFrame.Width ||
                 _workingConfiguration.CalibrationImageHeight != _lastOrientedFrame.Height);
            if (_calibrationResolutionChanged)
            {
                _workingConfiguration.ClearCalibration();
            }

            _connectionTested = true;
            // Recording this sequence makes the next preview tick skip the frame already shown.
            _lastPreviewSequence = sequence;
            ConnectionStatusText.Foreground = FindBrush("Good", MediaColor.FromRgb(67, 209, 123));
            ConnectionStatusText.Text = Loc.F("Dynamic.241", $"Collegata: {_frameSource.ActualWidth} × {_frameSource.ActualHeight} a circa {_frameSource.ActualFps:0.#} fps · {_frameSource.ActualBackend}.") + resolvedIdentity +
                (_calibrationResolutionChanged ? " La camera ha restituito una risoluzione diversa da quella calibrata: la vecchia calibrazione è stata azzerata." : string.Empty);
            PreviewStatusText.Text = Loc.T("Sorgente attiva. Ora verifica montaggio, nitidezza e copertura del piano.");
            // These refreshes run after the configuration swap so the panels read the committed
            // settings.
            UpdateLensProgress();
            UpdateAlignmentCaptureControls();
            UpdateAlignmentProgress();
            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            _connectionTested = false;
            ConnectionStatusText.Foreground = FindBrush("Warning", MediaColor.FromRgb(255, 198, 92));
            ConnectionStatusText.Text = ex.Message;
            PreviewStatusText.Text = Loc.T("Collegamento non riuscito. Verifica prima che la camera funzioni nell'app Fotocamera di Windows; poi chiudi gli altri programmi che possono usare la webcam, come software laser, Teams e browser, e riprova in Vectorforge.");
            // Stopping the source also halts the preview, since the timer tick returns while the
            // source is not running.
            _frameSource.Stop();
            UpdateNavigationState();
        }
        finally
        {
            TestCameraButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Runs one frame at a time, guarded by _isPreviewProcessing, and is skipped while alignment is
    /// frozen, the source is stopped or the window is closing. Orientation and bitmap conversion
    /// run on the thread pool, while the stored frame and the controls are updated after each await
    /// on the dispatcher context.
    /// </summary>
    private async void PreviewTimer_Tick(object sender, EventArgs e)
    {
        if (_isPreviewProcessing || _alignmentFrozen || !_frameSource.IsRunning || _isClosing)
        {
            return;
        }

        // With no new frame, only a non-empty source error is shown; otherwise the status text is
        // left as it is.
        if (!_frameSource.TryGetLatestFrame(out Mat rawFrame, out long sequence))
        {
            if (!string.IsNullOrWhiteSpace(_frameSource.LastError))
            {
                PreviewStatusText.Text = _frameSource.LastError;
            }

            return;
        }

        using (rawFrame)
        {
            // An unchanged sequence means this frame is already on screen; the using block still
            // disposes it.
            if (sequence == _lastPreviewSequence)
            {
                return;
            }

            _isPreviewProcessing = true;
            try
            {
                // The clone gives the background work a snapshot that control edits made during
                // the awaits cannot change.
                CameraProfileConfiguration settings = _workingConfiguration.Clone();
                // The await stays inside the using block, so rawFrame is kept alive until
                // orientation has finished with it.
                Mat oriented = await Task.Run(() => CameraCalibrationEngine.ApplyOrientation(rawFrame, settings));
                if (oriented.Empty() || _isClosing)
                {
                    oriented.Dispose();
                    return;
                }

                Mat display = CameraCalibrationEngine.BuildDisplayFrame(oriented, settings);
                // Detected corners are drawn only on step 1 and only until
                // _showChessboardAnnotationUntilUtc, as green circles (radius 4, thickness 2) at
                // rounded coordinates. They go on the display copy, so the stored oriented frame
                // used for analysis stays unmarked.
                if (_currentStep == 1 && DateTime.UtcNow <= _showChessboardAnnotationUntilUtc && _lastDetectedChessboardCorners.Length > 0)
                {
                    foreach (Point2f corner in _lastDetectedChessboardCorners)
                    {
                        Cv2.Circle(display, new OpenCvSharp.Point((int)Math.Round(corner.X), (int)Math.Round(corner.Y)), 4, new Scalar(0, 255, 0), 2, LineTypes.AntiAlias);
                    }
                }

                BitmapSource bitmap = await Task.Run(() => CameraCalibrationEngine.ToBitmapSource(display));
                display.Dispose();
                // The window may have closed during conversion; in that case the frame is dropped
                // instead of stored.
                if (_isClosing)
                {
                    oriented.Dispose();
                    return;
                }

                _lastOrientedFrame?.Dispose();
                // Ownership of oriented passes to the field, so it is not disposed here; the
                // previous frame is released first.
                _lastOrientedFrame = oriented;
                PreviewImage.Source = bitmap;
                PreviewPlaceholder.Visibility = Visibility.Collapsed;
                PreviewResolutionText.Text = $"{bitmap.PixelWidth} × {bitmap.PixelHeight}";
                _lastPreviewSequence = sequence;
                UpdateAlignmentCaptureControls();
                RedrawPreviewMarkers();
            }
            catch (Exception ex)
            {
                // Errors go to the status line instead of escaping, because an exception leaving
                // an async void handler would be raised on the dispatcher.
                PreviewStatusText.Text = Loc.T("Anteprima non aggiornata: ") + ex.Message;
            }
            finally
            {
                // The flag is cleared in finally so that one failed frame does not block every
                // later tick.
                _isPreviewProcessing = false;
            }
        }
    }

    /// <summary>
    /// Checks the most recent oriented frame, whether it came from the connection test or from the
    /// preview. Brightness and sharpness must both pass for the positive message and colour.
    /// </summary>
    private void AnalyzeImageButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastOrientedFrame is null || _lastOrientedFrame.Empty())
        {
            ImageQualityText.Foreground = FindBrush("Warning", MediaColor.FromRgb(255, 198, 92));
            ImageQualityText.Text = Loc.T("Nessun fotogramma disponibile. Premi “Prova collegamento” e attendi l’anteprima.");
            return;
        }

        CameraImageQuality quality = CameraCalibrationEngine.AnalyzeImageQuality(_lastOrientedFrame);
        ImageQualityText.Text = quality.BuildSummary() + Environment.NewLine +
            (quality.IsBrightnessAcceptable && quality.IsSharpnessAcceptable
                ? "Il fotogramma è adatto alla calibrazione. Controlla comunque che tutto il piano sia visibile."
                : "Sistema luce o messa a fuoco prima di proseguire: la matematica non resuscita i pixel che la camera non ha catturato.");
        ImageQualityText.Foreground = quality.IsBrightnessAcceptable && quality.IsSharpnessAcceptable
            ? FindBrush("Good", MediaColor.FromRgb(67, 209, 123))
            : FindBrush("Warning", MediaColor.FromRgb(255, 198, 92));
    }

    private void CalibrationMode_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while any of the three radios is still null, since the mode is read from them.
        if (CalibrationAutomaticGridRadio is null || CalibrationGuidedSheetRadio is null || CalibrationClassicCharucoRadio is null) return;

        // The guided-sheet option is always unchecked, and any state other than classic ChArUco
        // becomes AutomaticGrid.
        CalibrationGuidedSheetRadio.IsChecked = false;
        _calibrationWorkflowMode = CalibrationClassicCharucoRadio.IsChecked == true
            ? CalibrationWorkflowMode.ClassicCharuco
            : CalibrationWorkflowMode.AutomaticGrid;
        UpdateCalibrationModeUi();
        // Navigation is refreshed only once the window has loaded.
        if (IsLoaded)
        {
            UpdateNavigationState();
        }
    }

    /// <summary>
    /// Shows the panels for the current mode. The manual target, capture and point panels appear
    /// only in classic mode, the automatic grid panel only outside it, and the automatic lens info
    /// and guided sheet panels are always collapsed. The third step label comes from a localization
    /// key that depends on the mode.
    /// </summary>
    private void UpdateCalibrationModeUi()
    {
        if (CalibrationModeDescriptionText is null || ClassicCharucoPreparePanel is null || AutomaticGridPanel is null) return;

        bool classicMode = _calibrationWorkflowMode == CalibrationWorkflowMode.ClassicCharuco;
        bool usesLensAndReferences = !classicMode;

        CalibrationModeDescriptionText.Text = _calibrationWorkflowMode == CalibrationWorkflowMode.ClassicCharuco
            ? "Manuale: correzione lente ArUco, incisione dei 9 bersagli, acquisizioni e selezione dei punti sotto il tuo controllo. È il metodo consigliato quando vuoi la massima verifica punto per punto."
            : "Automatica: correzione lente ArUco, poi un solo tasto gestisce 9 riferimenti, ponte, acquisizioni, riconoscimento e allineamento.";

        // With only two modes one of these flags is always true, so the lens preparation and
        // capture panels show in both modes.
        Visibility lensVisibility = classicMode || usesLensAndReferences ? Visibility.Visible : Visibility.Collapsed;
        ClassicCharucoPreparePanel.Visibility = lensVisibility;
        ClassicCharucoCapturePanel.Visibility = lensVisibility;
        AutomaticLensInfoPanel.Visibility = Visibility.Collapsed;
        AutomaticGridPanel.Visibility = usesLensAndReferences ? Visibility.Visible : Visibility.Collapsed;
        GuidedSheetPanel.Visibility = Visibility.Collapsed;

        bool manual = classicMode;
        ClassicAlignmentHeader.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        ClassicManualTargetsPanel.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        ClassicManualCapturePanel.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        ClassicManualPointsPanel.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        Step1Indicator.Content = Loc.T("1   Camera e metodo");
        Step2Indicator.Content = Loc.T("2   Correzione ArUco");
        Step3Indicator.Content = usesLensAndReferences ? Loc.K("Camera.Alignment.AutoStep") : Loc.K("Camera.Alignment.ManualStep");
    }
    /// <summary>
    /// Caches the XAML controls in fields, fills the presets and selects the first one with the
    /// guard raised. Handlers are attached only after that initial selection, so it does not
    /// overwrite the text boxes. The null-sized custom entry must stay last, because manual edits
    /// select the last item.
    /// </summary>
    private void InitializeChessboardPrintControls()
    {
        _chessboardSizePresetComboBox = ChessboardSizePresetComboBox;
        _chessboardAreaWidthTextBox = ChessboardAreaWidthTextBox;
        _chessboardAreaHeightTextBox = ChessboardAreaHeightTextBox;
        _chessboardLayoutText = ChessboardLayoutText;
        _printChessboardButton = PrintChessboardButton;

        // If any required control is missing, the method returns before wiring the handlers, and
        // the board controls stay inactive.
        if (_chessboardSizePresetComboBox is null || _chessboardAreaWidthTextBox is null || _chessboardAreaHeightTextBox is null || _chessboardLayoutText is null)
        {
            return;
        }

        _isUpdatingChessboardControls = true;
        _chessboardSizePresetComboBox.ItemsSource = new[]
        {
            new ChessboardPagePreset("A4 verticale · 210 × 297 mm", 210d, 297d),
            new ChessboardPagePreset("A4 orizzontale · 297 × 210 mm", 297d, 210d),
            new ChessboardPagePreset("A5 verticale · 148 × 210 mm", 148d, 210d),
            new ChessboardPagePreset("20 × 20 cm · 200 × 200 mm", 200d, 200d),
            new ChessboardPagePreset("10 × 15 cm · 100 × 150 mm", 100d, 150d),
            new ChessboardPagePreset("Personalizzata", null, null)
        };
        _chessboardSizePresetComboBox.SelectedIndex = 0;
        _isUpdatingChessboardControls = false;

        _chessboardSizePresetComboBox.SelectionChanged += ChessboardSizePresetComboBox_SelectionChanged;
        _chessboardAreaWidthTextBox.TextChanged += ChessboardAreaTextBox_TextChanged;
        _chessboardAreaHeightTextBox.TextChanged += ChessboardAreaTextBox_TextChanged;
        UpdateChessboardLayoutSummary();
    }

    /// <summary>
    /// Copies the preset size into both boxes using "0.##" in the current culture, so 210 becomes
    /// "210". The custom preset has null sizes and leaves the boxes untouched. The guard stops
    /// TextChanged from switching the preset back to custom.
    /// </summary>
    private void ChessboardSizePresetComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isUpdatingChessboardControls || _chessboardSizePresetComboBox is null || _chessboardAreaWidthTextBox is null || _chessboardAreaHeightTextBox is null)
        {
            return;
        }

        if (_chessboardSizePresetComboBox.SelectedItem is not ChessboardPagePreset preset ||
            preset.WidthMm is null || preset.HeightMm is null)
        {
            return;
        }

        _isUpdatingChessboardControls = true;
        _chessboardAreaWidthTextBox.Text = preset.WidthMm.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        _chessboardAreaHeightTextBox.Text = preset.HeightMm.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        _isUpdatingChessboardControls = false;
        UpdateChessboardLayoutSummary();
    }

    /// <summary>
    /// Any manual edit selects the last entry, the custom size. The guard keeps that selection from
    /// running the preset handler's copy logic.
    /// </summary>
    private void ChessboardAreaTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isUpdatingChessboardControls)
        {
            return;
        }

        if (_chessboardSizePresetComboBox is not null && _chessboardSizePresetComboBox.Items.Count > 0)
        {
            _isUpdatingChessboardControls = true;
            _chessboardSizePresetComboBox.SelectedIndex = _chessboardSizePresetComboBox.Items.Count - 1;
            _isUpdatingChessboardControls = false;
        }

        UpdateChessboardLayoutSummary();
    }

    /// <summary>
    /// The print and save buttons are enabled only when the area parses and a layout can be built.
    /// The summary then shows the board size, the marker size and a fixed 5 × 4 marker count.
    /// </summary>
    private void UpdateChessboardLayoutSummary()
    {
        bool valid = TryReadChessboardArea(out double areaWidthMm, out double areaHeightMm, out ChessboardPrintLayout layout, showMessage: false);

        if (_printChessboardButton is not null)
        {
            _printChessboardButton.IsEnabled = valid;
        }

        SaveChessboardButton.IsEnabled = valid;

        if (_chessboardLayoutText is null)
        {
            return;
        }

        if (!valid)
        {
            _chessboardLayoutText.Text = Loc.T("Inserisci un'area valida. La tavola ArUco deve contenere marker sufficientemente grandi da restare leggibili dalla webcam.");
            _chessboardLayoutText.Foreground = FindBrush("Warning", MediaColor.FromRgb(255, 198, 92));
            return;
        }

        _chessboardLayoutText.Text =
            $"ArUco {layout.BoardWidthMm:0.#} × {layout.BoardHeightMm:0.#} mm · " +
            $"marker {layout.SquareSizeMm:0.#} mm · 5 × 4 marker codificati.";
        _chessboardLayoutText.Foreground = FindBrush("Good", MediaColor.FromRgb(67, 209, 123));
    }

    /// <summary>
    /// Parses the area and validates it through TryCreateLayout. When the text boxes are absent it
    /// falls back to 210 × 297 mm and still validates. Message boxes appear only with showMessage,
    /// which the summary passes as false so each keystroke does not raise a popup.
    /// </summary>
    private bool TryReadChessboardArea(out double areaWidthMm, out double areaHeightMm, out ChessboardPrintLayout layout, bool showMessage)
    {
        areaWidthMm = 0;
        areaHeightMm = 0;
        layout = default;

        if (_chessboardAreaWidthTextBox is null || _chessboardAreaHeightTextBox is null)
        {
            areaWidthMm = 210;
            areaHeightMm = 297;
        }
        else if (!TryReadDouble(_chessboardAreaWidthTextBox.Text, out areaWidthMm) ||
            !TryReadDouble(_chessboardAreaHeightTextBox.Text, out areaHeightMm))
        {
            if (showMessage)
            {
                LocalizedMessageBox.Show(this,
                    "Inserisci larghezza e altezza valide.",
                    "ArUco camera",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return false;
        }

        if (!CameraChessboardPrintService.TryCreateLayout(areaWidthMm, areaHeightMm, out layout, out string message))
        {
            if (showMessage)
            {
                LocalizedMessageBox.Show(this,
                    message,
                    "ArUco camera",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Validates the requested area, asks for a printer, converts the printable area from
    /// device-independent units to millimetres, fits the request to it and rebuilds the layout at
    /// the fitted size. For example, 297 × 210 requested on a 200 × 287 printable area becomes 200
    /// × 210, so the marker size can shrink.
    /// </summary>
    private void PrintChessboardButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadChessboardArea(out double requestedWidthMm, out double requestedHeightMm, out _, showMessage: true))
        {
            return;
        }

        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        double printableWidthMm = CameraChessboardPrintService.DipsToMillimeters(dialog.PrintableAreaWidth);
        double printableHeightMm = CameraChessboardPrintService.DipsToMillimeters(dialog.PrintableAreaHeight);

        // Rejects printable sizes that are NaN, infinite or not positive before any fitting is
        // done.
        if (!double.IsFinite(printableWidthMm) ||
            !double.IsFinite(printableHeightMm) ||
            printableWidthMm <= 0 ||
            printableHeightMm <= 0)
        {
            LocalizedMessageBox.Show(this,
                "Il driver della stampante non ha comunicato un'area stampabile valida. Prova a selezionare il formato carta nelle proprietà della stampante oppure salva il PNG in misura.",
                "ArUco camera",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Limit the requested area to the printable area of the selected page.
        double fittedWidthMm = Math.Min(requestedWidthMm, printableWidthMm);
        double fittedHeightMm = Math.Min(requestedHeightMm, printableHeightMm);

        // The layout is recreated because fitting can shrink the area below what TryCreateLayout
        // accepts; the warning then also reports the printable area.
        if (!CameraChessboardPrintService.TryCreateLayout(fittedWidthMm, fittedHeightMm, out ChessboardPrintLayout layout, out string layoutMessage))
        {
            LocalizedMessageBox.Show(this,
                Loc.F("Dynamic.242", $"L'area stampabile del dispositivo è {printableWidthMm:0.#} × {printableHeightMm:0.#} mm.\n{layoutMessage}"),
                "ArUco camera",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The visual spans the full printable area while the board uses the fitted layout.
        DrawingVisual visual = CameraChessboardPrintService.CreatePrintVisual(printableWidthMm, printableHeightMm, layout);
        try
        {
            dialog.PrintVisual(visual, "Vectorforge - ArUco calibrazione camera");
            LensResultText.Foreground = FindBrush("Good", MediaColor.FromRgb(67, 209, 123));
            LensResultText.Text = Loc.F("Dynamic.243", $"Stampa inviata. Area usata {fittedWidthMm:0.#} × {fittedHeightMm:0.#} mm, ") +
                                  Loc.F("Dynamic.244", $"celle {layout.SquareSizeMm:0.#} mm. Fissa il foglio su una superficie piatta prima delle acquisizioni.");
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(this,
                "La stampa non è stata avviata.\n" + ex.Message,
                "ArUco camera",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Writes the board as a PNG whose file name carries the area, formatted by Fmt. The DPI
    /// returned by SavePng is shown in the confirmation, which also tells the user to print at 100%
    /// so the millimetre size is kept.
    /// </summary>
    private void SaveChessboardButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadChessboardArea(out double areaWidthMm, out double areaHeightMm, out ChessboardPrintLayout layout, showMessage: true))
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = Loc.T("Salva tavola ArUco per calibrazione ottica"),
            Filter = "Immagine PNG (*.png)|*.png",
            FileName = $"Vectorforge_Aruco_camera_{Fmt(areaWidthMm)}x{Fmt(areaHeightMm)}mm.png",
            AddExtension = true,
            DefaultExt = ".png"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            double dpi = CameraChessboardPrintService.SavePng(dialog.FileName, layout);
            LensResultText.Foreground = FindBrush("Good", MediaColor.FromRgb(67, 209, 123));
            LensResultText.Text = Loc.F("Dynamic.245", $"PNG salvato in misura {areaWidthMm:0.#} × {areaHeightMm:0.#} mm a {dpi:0} DPI. ") +
                                  "Stampalo al 100% senza adattamento pagina, poi fissalo su una superficie piatta.";
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(this,
                "Impossibile salvare la tavola ArUco.\n" + ex.Message,
                "Fotocamera laser",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
