// Members written against types and members that exist nowhere in the tree; nothing built calls them. This file stays out of the build.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        // From MainWindow.SettingsDialogEditors.cs: the settings dialog's "close serial sessions" button, written
        // against a serial service layer (GetLaser, CurrentPenPlotter, SerialService, ...) that
        // exists nowhere; no button is built for it.
        private sealed partial class SettingsDialogState
        {
        /// <summary>
        /// Closes the machine's serial and service sessions when the button is clicked. The handler
        /// disables its button and records whether a saved port should be restored or
        /// auto-connected. It stops and disconnects the laser and the pen plotter if either is
        /// open, busy or not disconnected. It then re-targets the saved port and reports how many
        /// service sessions were closed. The finally block puts the button back and re-applies the
        /// startup port target whether the work succeeded or threw.
        /// </summary>
        private async void KillSerialSessions_Click(object sender, RoutedEventArgs e)
        {
            killSerialSessionsButton.IsEnabled = false;
            // The current label is kept so that the finally block can restore it. Null content
            // falls back to the default text.
            string oldLabel = killSerialSessionsButton.Content?.ToString() ?? "Chiudi sessioni seriali";
            killSerialSessionsButton.Content = "Chiusura...";

            // Both checkboxes are read before the first await, so every later step uses their
            // state at the moment of the click.
            bool restorePreferredPort = restorePreferredPortOnStartupCheck.IsChecked == true;
            bool autoConnectPreferredPort = autoConnectPreferredPortCheck.IsChecked == true;
            bool savedPortRequested = restorePreferredPort || autoConnectPreferredPort;
            string savedPort = ReadPreferredPortName(preferredPortBox);

            var laser = GetLaser();
            var pen = CurrentPenPlotter();
            // The machine counts as busy if any one of four things is true: the pen plotter is
            // open, the laser reports busy, the laser mode is not Idle, or the laser state is not
            // Disconnected. Devices are stopped only in that case.
            bool wasBusy = pen.IsOpen || laser.IsBusy ||
                           laser.CurrentMode != HardwareOperationMode.Idle ||
                           laser.CurrentState != LaserMachineState.Disconnected;
            // A reconnect after restoring is requested only when something was running and a saved
            // port is wanted. For example, busy with neither checkbox ticked gives false.
            bool connectMachineWhenReady = wasBusy && savedPortRequested;
            bool wasOpen = laser.IsOpen || laser.IsBusy;
            bool workingOffline = IsWorkingAgainstSimulator();

            // This helper runs after a failure and again in finally. It sets the saved port target
            // without refreshing lists and keeps the paused state. It asks for a connect only when
            // connectMachineWhenReady is true.
            void RestoreFromStartup()
            {
                SetSavedPortTarget(savedPort, connectAfterRefresh: connectMachineWhenReady, refreshLists: false, preservePaused: true);
                UpdateConnectionButton();
                UpdateStartupAutomationSummaryText();
            }

            try
            {
                // Before any device is touched, the saved port becomes the target with no connect,
                // or the target is cleared when neither option is ticked.
                if (savedPortRequested)
                    SetSavedPortTarget(savedPort, connectAfterRefresh: false, refreshLists: false, preservePaused: true);
                else
                    ClearSavedPortTarget();

                int httpServiceClosures = 0;
                // Committing the preferences and closing the service sessions run on the owner's
                // dispatcher. The count of closed sessions is captured from that call for the
                // status message at the end.
                await owner.Dispatcher.InvokeAsync(() =>
                {
                    CommitMachineConnectionPreferencesToUi();
                    httpServiceClosures = CloseLaserServiceSessions();
                });

                SerialService.ClearRetiredPortPool();
                if (wasBusy)
                {
                    // Any pending execution completion is cancelled and dropped first. Code
                    // awaiting it then sees cancellation instead of waiting on a device that is
                    // about to stop.
                    culTableExecutionCompletion?.TrySetCanceled();
                    culTableExecutionCompletion = null;
                    // The stop comes before the disconnect. The disconnect is attempted only if
                    // the laser is no longer busy once the stop returns.
                    await laser.StopNowAsync("Chiusura forzata delle sessioni seriali");
                    if (!laser.IsBusy)
                        await laser.DisconnectAsync();
                    if (pen.IsOpen)
                    {
                        // For the pen plotter, the upload is aborted before the port is closed.
                        await pen.UploadAbortAsync();
                        await pen.DisconnectClosingAsync(true);
                    }

                    // Setting MinValue makes the last serial query look as if it never happened.
                    // Stopping and starting the timer restarts its interval, and this is done only
                    // if the timer was already running.
                    lastSerialQueryUtc = DateTime.MinValue;
                    if (machineRefreshTimer.IsEnabled)
                    {
                        machineRefreshTimer.Stop();
                        machineRefreshTimer.Start();
                    }
                }

                await owner.Dispatcher.InvokeAsync(() =>
                {
                    if (savedPortRequested)
                    {
                        // This second target call passes force: true and uses the default list
                        // refresh, unlike the earlier call that skipped refreshing.
                        SetSavedPortTarget(savedPort, connectAfterRefresh: false, force: true);
                        UpdateCurrentMachineConnectionDisplay();
                    }
                    UpdateConnectionButton();
                    CheckSerialPortBeforeWorkingWithMachine(workingOffline);
                    AppendImportReport("CHIUSURA", $"Forza chiusura sessioni seriali. Wasbusy={wasBusy}");
                    owner.UpdateStatus($"Tutte le sessioni seriali sono state forzatamente chiuse. {httpServiceClosures} servizi GRBL mirino trovati e chiusi. La porta {savedPort} è pronta.");
                });
            }
            catch (Exception ex)
            {
                // On failure the startup target is restored on the dispatcher before the exception
                // is shown. The finally block then restores it once more.
                await owner.Dispatcher.InvokeAsync(RestoreFromStartup);
                ShowException(ex);
            }
            finally
            {
                // This runs on both the success path and the failure path, so the button never
                // stays disabled.
                SetKillSerialSessionsButtonState(false, oldLabel);
                await owner.Dispatcher.InvokeAsync(RestoreFromStartup);
            }
        }
        }

        // From MainWindow.ProductionFillDialog.cs: the photo studio dialog, written against raster-context and
        // image-panel crop/history types that exist nowhere; nothing calls it. The one-to-one
        // preview render is used only by it.
/// <summary>
/// Opens the modal photo preparation dialog. All edits go to a clone, so Cancel leaves
/// photoStudioSettings untouched. Only OK stores the settings and commits a prepared raster for the
/// chosen area.
/// </summary>
private void ShowPhotoStudio()
{
    // Without a loaded raster there is nothing to prepare. The method shows an information message
    // and returns before building any UI.
    if (this.source == null)
    {
        System.Windows.MessageBox.Show(this, Loc.T("Apri prima un'immagine raster da stampare o incidere."), "Studio foto", MessageBoxButton.OK, MessageBoxImage.Information);
        return;
    }

    PhotoStudioRasterAdjustmentContext rasterContext =
        BuildPhotoStudioRasterAdjustmentContext("studioFoto");
    // Width and height are clamped to at least 0.1 mm and the density to at least 1 DPI. This way
    // the context line and the later divisions never work with zero.
    double physicalWidth = Math.Max(0.1, rasterContext.WidthMm);
    double physicalHeight = Math.Max(0.1, rasterContext.HeightMm);
    double sourceDpi = Math.Max(1.0, rasterContext.SourcePixelsPerMm * MillimetersPerInch);
    string modeLabels = string.Join(" · ", PhotoStudioRasterContext.Options.Select(option => Loc.T(option.Label)));
    // The analysis context is built once from the source's pixel size and density. Every preview,
    // the automatic correction and the one-to-one view share it.
    PhotoStudioAnalysisContext analysisContext =
        PhotoStudioAnalysis.CreateContext(
            (int)rasterContext.SourcePixelWidth,
            (int)rasterContext.SourcePixelHeight,
            rasterContext.SourcePixelsPerMm,
            true);

    // The side-by-side view works on this reference copy. The full source is kept separately for
    // the one-to-one view and for the final crop.
    BitmapSource photoStudioReferenceSource = CreateImagePanelReferenceSource(this.source);

    Window dialog = new Window
    {
        Title = Loc.T("Studio foto"),
        Width = 1040,
        Height = 700,
        MinWidth = 900,
        MinHeight = 600,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Owner = this
    };
    StyleDialogWindow(dialog);

    // Five rows, top to bottom: header, note, context line, the controls and preview area (which
    // takes the spare height), and the footer. Elements are assigned to them near the end.
    Grid root = new Grid { Margin = new Thickness(14), RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = GridLength.Auto } } };
    TextBlock header = new TextBlock { Text = Loc.T("Studio foto · preparazione raster"), FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
    RegisterLocalizedUi(header, Loc.T("Studio foto · preparazione raster"), "Dynamic.001");
    TextBlock note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Text = Loc.T("Queste regole fotografiche correggono esposizione, contrasto e rumore senza cambiare la densità raster prevista. Esportazione, controllo, incisione o stampa mantengono dimensione fisica e DPI del raster salvato.") };
    RegisterLocalizedUi(note, Loc.T("Queste regole fotografiche correggono esposizione, contrasto e rumore senza cambiare la densità raster prevista. Esportazione, controllo, incisione o stampa mantengono dimensione fisica e DPI del raster salvato."), "Dynamic.002");
    // The density is printed with at most one decimal. The width and height use default
    // formatting.
    TextBlock context = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10), Text = Loc.F("Dynamic.003", $"Operazione: {modeLabels}. Immagine: {physicalWidth} × {physicalHeight} mm. Densità pensata: {sourceDpi:0.#} DPI.") };

    ComboBox profileCombo = new ComboBox { Width = 320, Height = 34, Style = (Style)FindResource("InputComboBox"), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, FontSize = 15, Margin = new Thickness(0, 0, 12, 0) };
    foreach (PhotoStudioProfile profile in BuiltInPhotoStudioProfiles)
    {
        ComboBoxItem item = new ComboBoxItem { Content = LegacyUiLocalizationBridge.Localize(profile.Name), Tag = profile.Name, FontSize = 15 };
        profileCombo.Items.Add(item);
    }

    // The dialog opens with no profile selected. Because of that, the next line always marks the
    // working copy as "Personalizzato".
    profileCombo.SelectedItem = null;
    TextBlock profileLabel = new TextBlock { Text = Loc.T("Profilo standard:"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontSize = 15 };
    RegisterLocalizedUi(profileLabel, Loc.T("Profilo standard:"), "Dynamic.004");
    TextBlock profileHint = new TextBlock { Text = Loc.T("Scegli un punto di partenza, poi modifica le barre: l'anteprima si aggiorna."), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 15 };

    // All controls read from and write to this clone. Profile selection, reset, loading and
    // auto-prepare replace it with a new object, while the local functions keep using the
    // variable.
    PhotoStudioSettings working = photoStudioSettings.Clone();
    working.ProfileName = profileCombo.SelectedItem is ComboBoxItem ? working.ProfileName : "Personalizzato";
    PhotoStudioAnalysisUi analysisUi = new();
    BitmapSource fullSource = this.source;
    // From here on, `source` means the reference copy, not this.source. The original image, the
    // previews and the automatic correction all read it.
    BitmapSource source = photoStudioReferenceSource;
    // Stays null until the first preview finishes. Auto-prepare and the histogram redraw do
    // nothing before then.
    PhotoStudioAnalysisSnapshot? latestAnalysis = null;
    CancellationTokenSource? previewCts = null;
    // Counts preview requests. A finished render is shown only if its number is still the latest,
    // so results that arrive out of order are dropped.
    int previewId = 0;
    // True while ApplySettingsToControls pushes values in bulk, so each slider's change does not
    // schedule its own preview.
    bool applyingProfile = false;
    // Restarted on every change, so a burst of edits leads to a single render once the timer
    // ticks.
    DispatcherTimer previewTimer = new DispatcherTimer();

    Grid controls = new Grid { Margin = new Thickness(0, 0, 10, 0) };
    controls.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    // Reserves row 0 and 56 more. That covers every row handed out through r below, including the
    // rows BuildCard consumes through its ref parameter.
    for (int i = 0; i < 56; i++)
        controls.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

    int r = 0;
    Grid topLine = new Grid { Margin = new Thickness(0, 0, 0, 12) };
    topLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    topLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    topLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    topLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    Button zoomOneButton = new Button
    {
        Content = Loc.T("Ricontrolla 100% ↗"),
        Height = 34,
        MinWidth = 164,
        Margin = new Thickness(12, 0, 0, 0),
        Style = (Style)FindResource("ModernButton")
    };
    LocalizeVisualTree(zoomOneButton);
    // These are local resources on this button only, under keys the button's template can look up.
    // They leave other buttons using the same style unchanged.
    zoomOneButton.Resources["ControlHeight"] = 34.0;
    zoomOneButton.Resources["ControlPadding"] = new Thickness(12, 0, 12, 0);
    zoomOneButton.Resources["ControlRadius"] = 8.0;
    zoomOneButton.Resources["ControlFontSize"] = 13.0;
    Grid.SetColumn(profileLabel, 0);
    Grid.SetColumn(profileCombo, 1);
    Grid.SetColumn(profileHint, 2);
    Grid.SetColumn(zoomOneButton, 3);
    topLine.Children.Add(profileLabel);
    topLine.Children.Add(profileCombo);
    topLine.Children.Add(profileHint);
    topLine.Children.Add(zoomOneButton);
    Grid.SetRow(topLine, r++);
    controls.Children.Add(topLine);

    // Each control takes the next value of r, so the order of these lines is the on-screen order
    // from top to bottom.
    CheckBox enabledCheck = Check(Loc.T("Preparazione fotografica attiva (modificabile o disattivabile in qualsiasi momento)"), working.Enabled); PlaceCheck(controls, enabledCheck, r++);
    CheckBox autoLevelsCheck = Check(Loc.T("Correzione automatica sicura · deduce la ricetta dall'analisi, senza maschere e senza sacrificare dettagli"), working.AutoLevels); PlaceCheck(controls, autoLevelsCheck, r++);
    // The arguments are the label, the starting value, the minimum, the maximum, the step, the
    // display format and the suffix. Slider clamps the starting value into the range.
    var exposure = Slider(Loc.T("Esposizione"), working.ExposureStops, -1.5, 1.5, 0.05, "F2", " Av"); PlaceControl(controls, exposure.Item1, exposure.Item2, r++);
    var brightness = Slider(Loc.T("Luminosità"), working.BrightnessPercent, -65, 65, 1, "F0", "%"); PlaceControl(controls, brightness.Item1, brightness.Item2, r++);
    var contrast = Slider(Loc.T("Contrasto globale"), working.ContrastPercent, -65, 65, 1, "F0", "%"); PlaceControl(controls, contrast.Item1, contrast.Item2, r++);
    var autoRefine = Slider(Loc.T("Intensità pre-analisi"), working.AutoRefineStrength, 0, 100, 1, "F0", "%"); PlaceControl(controls, autoRefine.Item1, autoRefine.Item2, r++);
    var autoRefineClip = Slider(Loc.T("Equalizzazione adattiva"), working.AutoRefineClipLimit, .5, 3.5, .05, "F2", ""); PlaceControl(controls, autoRefineClip.Item1, autoRefineClip.Item2, r++);
    var autoRefineTiles = Slider(Loc.T("Pre-analisi locale"), working.AutoRefineTiles, 2, 64, 1, "F0", ""); PlaceControl(controls, autoRefineTiles.Item1, autoRefineTiles.Item2, r++);
    // BuildCard inserts the analysis card and advances r past however many rows it uses, so the
    // sliders below continue after it.
    PhotoStudioAnalysisUtility.BuildCard(controls, ref r, analysisUi);
    var shadows = Slider(Loc.T("Ombre"), working.Shadows, -100, 100, 1, "F0", "%"); PlaceControl(controls, shadows.Item1, shadows.Item2, r++);
    var highlights = Slider(Loc.T("Luci"), working.Highlights, -100, 100, 1, "F0", "%"); PlaceControl(controls, highlights.Item1, highlights.Item2, r++);
    var inputBlack = Slider(Loc.T("Nero in ingresso"), working.InputBlack, 0, 180, 1, "F0", ""); PlaceControl(controls, inputBlack.Item1, inputBlack.Item2, r++);
    var inputWhite = Slider(Loc.T("Bianco in ingresso"), working.InputWhite, 55, 255, 1, "F0", ""); PlaceControl(controls, inputWhite.Item1, inputWhite.Item2, r++);
    var outputBlack = Slider(Loc.T("Nero in uscita"), working.OutputBlack, 0, 120, 1, "F0", ""); PlaceControl(controls, outputBlack.Item1, outputBlack.Item2, r++);
    var outputWhite = Slider(Loc.T("Bianco in uscita"), working.OutputWhite, 120, 255, 1, "F0", ""); PlaceControl(controls, outputWhite.Item1, outputWhite.Item2, r++);
    var midGamma = Slider(Loc.T("Gamma toni medi"), working.MidtoneGamma, .6, 1.6, .05, "F2", ""); PlaceControl(controls, midGamma.Item1, midGamma.Item2, r++);
    var midLift = Slider(Loc.T("Sollevamento toni medi"), working.MidtoneLift, -60, 60, 1, "F0", ""); PlaceControl(controls, midLift.Item1, midLift.Item2, r++);
    var filmContrast = Slider(Loc.T("Contrasto curva fluida"), working.FilmContrast, 0, 100, 1, "F0", "%"); PlaceControl(controls, filmContrast.Item1, filmContrast.Item2, r++);
    var toneMapMid = Slider(Loc.T("Centro gamma della curva"), working.ToneMapMidpoint, .25, .85, .01, "F2", ""); PlaceControl(controls, toneMapMid.Item1, toneMapMid.Item2, r++);
    var toneMapStrength = Slider(Loc.T("Forza della mappatura"), working.ToneMapStrength, 0, 100, 1, "F0", "%"); PlaceControl(controls, toneMapStrength.Item1, toneMapStrength.Item2, r++);
    var highlightProtect = Slider(Loc.T("Protezione alte luci"), working.HighlightProtection, 0, 100, 1, "F0", "%"); PlaceControl(controls, highlightProtect.Item1, highlightProtect.Item2, r++);
    var whiteProtect = Slider(Loc.T("Protezione bianchi saturi"), working.WhiteProtection, 0, 100, 1, "F0", "%"); PlaceControl(controls, whiteProtect.Item1, whiteProtect.Item2, r++);
    var denoise = Slider(Loc.T("Riduzione rumore"), working.Denoise, 0, 100, 1, "F0", "%"); PlaceControl(controls, denoise.Item1, denoise.Item2, r++);
    var localContrast = Slider(Loc.T("Contrasto locale"), working.LocalContrast, 0, 100, 1, "F0", "%"); PlaceControl(controls, localContrast.Item1, localContrast.Item2, r++);
    var localRadius = Slider(Loc.T("Raggio contrasto locale"), working.LocalContrastRadius, 2, 42, 1, "F0", "px"); PlaceControl(controls, localRadius.Item1, localRadius.Item2, r++);
    var clarity = Slider(Loc.T("Definizione"), working.Clarity, 0, 100, 1, "F0", "%"); PlaceControl(controls, clarity.Item1, clarity.Item2, r++);
    var clarityRadius = Slider(Loc.T("Raggio definizione"), working.ClarityRadius, 3, 48, 1, "F0", "px"); PlaceControl(controls, clarityRadius.Item1, clarityRadius.Item2, r++);
    var sharpenAmount = Slider(Loc.T("Nitidezza"), working.SharpenAmount, 0, 100, 1, "F0", "%"); PlaceControl(controls, sharpenAmount.Item1, sharpenAmount.Item2, r++);
    var sharpenRadius = Slider(Loc.T("Raggio nitidezza"), working.SharpenRadius, .5, 8, .1, "F1", "px"); PlaceControl(controls, sharpenRadius.Item1, sharpenRadius.Item2, r++);
    var sharpenThreshold = Slider(Loc.T("Soglia nitidezza"), working.SharpenThreshold, 0, 80, 1, "F0", ""); PlaceControl(controls, sharpenThreshold.Item1, sharpenThreshold.Item2, r++);
    var redMix = Slider(Loc.T("Mix rosso"), working.RedMix, 0, 200, 1, "F0", "%"); PlaceControl(controls, redMix.Item1, redMix.Item2, r++);
    var greenMix = Slider(Loc.T("Mix verde"), working.GreenMix, 0, 200, 1, "F0", "%"); PlaceControl(controls, greenMix.Item1, greenMix.Item2, r++);
    var blueMix = Slider(Loc.T("Mix blu"), working.BlueMix, 0, 200, 1, "F0", "%"); PlaceControl(controls, blueMix.Item1, blueMix.Item2, r++);

    Grid compare = new Grid();
    compare.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    compare.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    Image originalImage = new Image { Source = source, Stretch = System.Windows.Media.Stretch.Uniform };
    // Nearest-neighbour scaling shows each source pixel as a hard block when the image is scaled,
    // instead of blending neighbours.
    RenderOptions.SetBitmapScalingMode(originalImage, BitmapScalingMode.NearestNeighbor);
    TextBlock originalTitle = new TextBlock { Text = Loc.T("Originale"), FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
    RegisterLocalizedUi(originalTitle, Loc.T("Originale"), "Dynamic.005");
    StackPanel originalPanel = new StackPanel(); originalPanel.Children.Add(originalTitle); originalPanel.Children.Add(originalImage);
    // The prepared image starts dimmed when the preparation was off at opening. The preview code
    // later also dims it while a render is running.
    Image processedImage = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Opacity = working.Enabled ? 1 : .55 };
    RenderOptions.SetBitmapScalingMode(processedImage, BitmapScalingMode.NearestNeighbor);
    TextBlock processedTitle = new TextBlock { Text = Loc.T("Versione preparata"), FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
    RegisterLocalizedUi(processedTitle, Loc.T("Versione preparata"), "Dynamic.006");
    StackPanel processedPanel = new StackPanel(); processedPanel.Children.Add(processedTitle); processedPanel.Children.Add(processedImage);
    Grid.SetColumn(originalPanel, 0); Grid.SetColumn(processedPanel, 1);
    compare.Children.Add(originalPanel); compare.Children.Add(processedPanel);

    DockPanel preview = new DockPanel();
    // The meta line is docked to the bottom and added before the comparison grid. The grid, as the
    // last child, fills the rest of the panel.
    TextBlock processedMeta = new TextBlock { TextAlignment = System.Windows.TextAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(82, 82, 82)), FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
    DockPanel.SetDock(processedMeta, System.Windows.Controls.Dock.Bottom);
    preview.Children.Add(processedMeta);
    preview.Children.Add(compare);

    // Copies every control into working. Only the two white points are adjusted, each kept at
    // least one above its black point. For example, InputBlack 180 with the InputWhite slider at
    // 150 stores 181, while the slider itself still shows 150.
    void ReadSettingsFromControls()
    {
        working.Enabled = enabledCheck.IsChecked == true;
            working.AutoLevels = autoLevelsCheck.IsChecked == true;
            working.ExposureStops = exposure.Item2.Value;
            working.BrightnessPercent = brightness.Item2.Value;
            working.ContrastPercent = contrast.Item2.Value;
            working.AutoRefineStrength = autoRefine.Item2.Value;
    working.AutoRefineClipLimit = autoRefineClip.Item2.Value;
    working.AutoRefineTiles = autoRefineTiles.Item2.Value;
            working.Shadows = shadows.Item2.Value;
            working.Highlights = highlights.Item2.Value;
            working.InputBlack = inputBlack.Item2.Value;
            working.InputWhite = Math.Max(working.InputBlack + 1, inputWhite.Item2.Value);
            working.OutputBlack = outputBlack.Item2.Value;
            working.OutputWhite = Math.Max(working.OutputBlack + 1, outputWhite.Item2.Value);
            working.MidtoneGamma = midGamma.Item2.Value;
            working.MidtoneLift = midLift.Item2.Value;
            working.FilmContrast = filmContrast.Item2.Value;
            working.ToneMapMidpoint = toneMapMid.Item2.Value;
            working.ToneMapStrength = toneMapStrength.Item2.Value;
            working.HighlightProtection = highlightProtect.Item2.Value;
            working.WhiteProtection = whiteProtect.Item2.Value;
            working.Denoise = denoise.Item2.Value;
            working.LocalContrast = localContrast.Item2.Value;
            working.LocalContrastRadius = localRadius.Item2.Value;
            working.Clarity = clarity.Item2.Value;
            working.ClarityRadius = clarityRadius.Item2.Value;
            working.SharpenAmount = sharpenAmount.Item2.Value;
            working.SharpenRadius = sharpenRadius.Item2.Value;
            working.SharpenThreshold = sharpenThreshold.Item2.Value;
            working.RedMix = redMix.Item2.Value;
            working.GreenMix = greenMix.Item2.Value;
            working.BlueMix = blueMix.Item2.Value;
        }
        // Pushes a settings object into every control. The flag makes each slider's ValueChanged
        // skip scheduling a preview, so callers schedule one render afterwards. Each slider
        // coerces a value outside its range to the nearest limit.
        void ApplySettingsToControls(PhotoStudioSettings s)
        {
            applyingProfile = true;
            enabledCheck.IsChecked = s.Enabled;
            autoLevelsCheck.IsChecked = s.AutoLevels;
            exposure.Item2.Value = s.ExposureStops;
            brightness.Item2.Value = s.BrightnessPercent;
            contrast.Item2.Value = s.ContrastPercent;
            autoRefine.Item2.Value = s.AutoRefineStrength;
            autoRefineClip.Item2.Value = s.AutoRefineClipLimit;
            autoRefineTiles.Item2.Value = s.AutoRefineTiles;
            shadows.Item2.Value = s.Shadows;
            highlights.Item2.Value = s.Highlights;
            inputBlack.Item2.Value = s.InputBlack;
            inputWhite.Item2.Value = s.InputWhite;
            outputBlack.Item2.Value = s.OutputBlack;
            outputWhite.Item2.Value = s.OutputWhite;
            midGamma.Item2.Value = s.MidtoneGamma;
            midLift.Item2.Value = s.MidtoneLift;
            filmContrast.Item2.Value = s.FilmContrast;
            toneMapMid.Item2.Value = s.ToneMapMidpoint;
            toneMapStrength.Item2.Value = s.ToneMapStrength;
            highlightProtect.Item2.Value = s.HighlightProtection;
            whiteProtect.Item2.Value = s.WhiteProtection;
            denoise.Item2.Value = s.Denoise;
            localContrast.Item2.Value = s.LocalContrast;
            localRadius.Item2.Value = s.LocalContrastRadius;
            clarity.Item2.Value = s.Clarity;
            clarityRadius.Item2.Value = s.ClarityRadius;
            sharpenAmount.Item2.Value = s.SharpenAmount;
            sharpenRadius.Item2.Value = s.SharpenRadius;
            sharpenThreshold.Item2.Value = s.SharpenThreshold;
            redMix.Item2.Value = s.RedMix;
            greenMix.Item2.Value = s.GreenMix;
            blueMix.Item2.Value = s.BlueMix;
            applyingProfile = false;
        }
        void ScheduleImmediatePreview()
        {
            // Nothing is scheduled while values are being applied in bulk. Otherwise the restart
            // pushes the tick back by a full interval.
            if (applyingProfile) return;
            previewTimer.Stop();
            previewTimer.Start();
        }
    // Renders the prepared preview and its analysis. The control values are read into a clone
    // first, so later edits cannot change the render in flight. The previous request is cancelled,
    // and a result is used only if it is neither cancelled nor overtaken by a newer request.
    async Task UpdatePreviewNowAsync()
    {
        ReadSettingsFromControls();
        PhotoStudioSettings snapshot = working.Clone();
        int id = ++previewId;
        // The previous token source is cancelled and disposed before it is replaced. The earlier
        // render already holds its token and stops when that token is cancelled.
        previewCts?.Cancel();
        previewCts?.Dispose();
        previewCts = new CancellationTokenSource();
        CancellationToken token = previewCts.Token;
        // The dimming marks a render in progress. The finally block restores full opacity only for
        // the latest request, so an older render that ends does not undim while a newer one is
        // still running.
        processedImage.Opacity = .55;
        try
        {
            // Both the processing and the analysis run on a worker thread with the same token. The
            // analysis compares the reference source with the bitmap just prepared.
            var result = await Task.Run(() =>
            {
                BitmapSource preparedBitmap = ProcessPhotoStudioBitmap(source, snapshot, token);
                PhotoStudioAnalysisSnapshot analysis = AnalyzePhotoStudioForLaser(source, preparedBitmap, analysisContext, token);
                return (preparedBitmap, analysis);
            }, token);
            // After the await the code is back on the UI thread. A cancelled or outdated result is
            // discarded before it touches any control.
            if (token.IsCancellationRequested || id != previewId) return;

            BitmapSource processed = result.preparedBitmap;
            processedImage.Source = processed;
            // The meta line shows the pixel size and whether the preparation was on for this
            // render. For example, "800 × 600 · neutro" when it was off.
            processedMeta.Text = snapshot.Enabled
                ? $"{processed.PixelWidth} × {processed.PixelHeight}  ·  preparazione attiva"
                : $"{processed.PixelWidth} × {processed.PixelHeight}  ·  neutro";
            latestAnalysis = result.analysis;
            UpdatePhotoStudioAnalysisUi(analysisUi, latestAnalysis);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // Only the latest request reports its error. Failures from superseded renders are
            // swallowed.
            if (id == previewId) processedMeta.Text = Loc.T("Anteprima non disponibile: ") + ex.Message;
        }
        finally { if (id == previewId) processedImage.Opacity = 1; }
    }
    // The timer is stopped first, so each tick leads to exactly one render until the next change
    // restarts it.
    async void PreviewTimer_Tick(object? _, EventArgs __)
    {
        previewTimer.Stop();
        await UpdatePreviewNowAsync();
    }
    // These handlers have different event signatures, but all of them just funnel into the one
    // debounced scheduler.
    void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ScheduleImmediatePreview();
    void Toggle_Changed(object sender, RoutedEventArgs e) => ScheduleImmediatePreview();
    void Box_Changed(object sender, RoutedEventArgs e) => ScheduleImmediatePreview();
    void Radio_Changed(object sender, RoutedEventArgs e) => ScheduleImmediatePreview();
    void RawRadio_Changed(object sender, RoutedEventArgs e) => ScheduleImmediatePreview();
    // A labelled slider: Item1 is the caption row with the live value, Item2 the slider itself.
    (Grid, Slider) Slider(string label, double value, double minimum, double maximum, double step, string format, string suffix)
    {
        // With snap to ticks, the value moves in whole steps. LargeChange is ten steps, and the
        // start value is clamped: a stored exposure of 2.0 starts at the 1.5 maximum.
        var slider = new Slider { Minimum = minimum, Maximum = maximum, SmallChange = step, LargeChange = step * 10, TickFrequency = step, IsSnapToTickEnabled = true, Value = Math.Clamp(value, minimum, maximum) };
        var caption = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        caption.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        caption.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var valueText = new TextBlock { FontWeight = FontWeights.SemiBold };
        Grid.SetColumn(valueText, 1);
        caption.Children.Add(new TextBlock { Text = label });
        caption.Children.Add(valueText);
        // The display helper keeps the caption's value text in step with the slider. It is
        // subscribed before the preview scheduler, so the number updates first on each change.
        var display = new SliderValueDisplay { display = valueText, slider = slider, format = format, suffix = suffix };
        display.UpdateDisplay();
        slider.ValueChanged += display.Slider_ValueChanged;
        slider.ValueChanged += Slider_ValueChanged;
        return (caption, slider);
    }
    // The caption and the slider share one grid cell, stacked vertically, so each setting takes a
    // single row of the controls grid.
    void PlaceControl(Grid grid, UIElement caption, UIElement control, int row)
    {
        var cell = new StackPanel();
        cell.Children.Add(caption);
        cell.Children.Add(control);
        Grid.SetRow(cell, row);
        grid.Children.Add(cell);
    }
    CheckBox Check(string text, bool isChecked) => new CheckBox { Content = text, IsChecked = isChecked, Margin = new Thickness(0, 4, 0, 4) };
    void PlaceCheck(Grid grid, CheckBox check, int row)
    {
        Grid.SetRow(check, row);
        grid.Children.Add(check);
    }
    Button Button(string text, bool primary, double minWidth = 110) => new Button
    {
        Content = text,
        MinWidth = minWidth,
        Height = 34,
        Margin = new Thickness(0, 0, 8, 0),
        FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
        Style = (Style)FindResource("ModernButton")
    };
    async void AutoPrepare_Click(object sender, RoutedEventArgs e)
    {
        // Auto-prepare needs a finished analysis. The analysis at the time of the click is
        // captured, so a preview that finishes during the background run does not change the
        // input.
        if (latestAnalysis == null) return;
        PhotoStudioAnalysisSnapshot analysisAtClick = latestAnalysis;
        object oldContent = analysisUi.AutoPrepareButton.Content;
        analysisUi.AutoPrepareButton.IsEnabled = false;
        analysisUi.AutoPrepareButton.Content = Loc.T("Analizzo…");
        try
        {
            // The optimizer runs on a worker thread with no cancellation and replaces working as a
            // whole. Closing the dialog does not stop it.
            working = await Task.Run(() => OptimizePhotoStudioAutomaticCorrection(source, analysisAtClick, analysisContext, CancellationToken.None));
            // The result is not a built-in profile, so the selection is cleared, and the hint
            // explains where the values came from.
            profileCombo.SelectedItem = null;
            profileHint.Text = Loc.T("Correzione automatica calibrata sul raster previsto: VF ha misurato la densità prodotta e ha riaperto i toni senza cambiare potenza, velocità o DPI.");
            ApplySettingsToControls(working);
            ScheduleImmediatePreview();
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.012", $"Correzione automatica non disponibile:\n{ex.Message}"), "Studio foto", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The button's original content and its enabled state come back on success and on
            // failure.
            analysisUi.AutoPrepareButton.Content = oldContent;
            analysisUi.AutoPrepareButton.IsEnabled = true;
        }
    }
    void ZoomOne_Click(object sender, RoutedEventArgs e)
    {
        // The current slider values are read first. The one-to-one view then gets the
        // full-resolution source and a clone, so edits made afterwards do not reach it.
        ReadSettingsFromControls();
        ShowPhotoStudioOneToOnePreview(fullSource, working.Clone(), analysisContext, dialog);
    }
    void UpdatePreview_Click(object sender, RoutedEventArgs e)
    {
        // The pending tick is stopped so the same change is not rendered twice. The render itself
        // is started without waiting for it.
        previewTimer.Stop();
        _ = UpdatePreviewNowAsync();
    }

    void AnalysisUi_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The histogram is drawn from the latest analysis's original and prepared histograms, so
        // nothing is drawn before the first analysis exists.
        if (latestAnalysis == null)
            return;

        DrawPhotoStudioHistogram(
            analysisUi.Histogram,
            latestAnalysis.Original.Histogram,
            latestAnalysis.Prepared.Histogram);
    }
    void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selections that are cleared or that are not tagged items return here. This is why the
        // handlers that set SelectedItem to null do not reload any profile.
        if (profileCombo.SelectedItem is not ComboBoxItem { Tag: string selectedProfileName })
            return;

        // The match is by name, ignoring case. A tag with no matching built-in profile leaves
        // working untouched.
        PhotoStudioProfile? profile =
            BuiltInPhotoStudioProfiles.FirstOrDefault(p =>
                string.Equals(p.Name, selectedProfileName, StringComparison.OrdinalIgnoreCase));
        if (profile == null)
            return;

        // The working copy becomes a clone of the profile's settings, so later edits never change
        // the built-in profile.
        working = profile.Settings.Clone();
        working.ProfileName = profile.Name;
        profileHint.Text = profile.Hint;
        ApplySettingsToControls(working);
        ScheduleImmediatePreview();
    }
    void Reset_Click(object sender, RoutedEventArgs e)
    {
        // If an item tagged "Neutro" exists and is not already selected, selecting it runs
        // ProfileCombo_SelectionChanged first. That handler replaces working with that profile's
        // settings, and those are then the values applied below. With no such item, the selection
        // is cleared and the defaults are applied.
        working = PhotoStudioSettings.CreateDefault();
        profileCombo.SelectedItem = profileCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag as string == "Neutro");
        ApplySettingsToControls(working);
        ScheduleImmediatePreview();
    }

    // Loads a recipe from JSON. working is replaced only after the file is read and parsed, so any
    // failure leaves the current settings and controls as they were.
    void Load_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dlg = new OpenFileDialog { Title = Loc.T("Carica ricetta Studio foto"), Filter = "Ricetta foto Vectorforge (*.vfphoto)|*.vfphoto|JSON (*.json)|*.json|Tutti i file (*.*)|*.*" };
        if (dlg.ShowDialog(dialog) != true)
            return;

        try
        {
            string json = File.ReadAllText(dlg.FileName);
            PhotoStudioSettings? loaded = JsonSerializer.Deserialize<PhotoStudioSettings>(json);
            // A file that deserializes to null, such as one holding the literal null, is turned
            // into an error and reported by the catch below.
            if (loaded == null)
                throw new InvalidDataException("Il file non contiene una ricetta valida.");

            // The file name without its extension becomes the profile name. Whatever name was
            // stored inside the file is replaced.
            loaded.ProfileName = Path.GetFileNameWithoutExtension(dlg.FileName);
            working = loaded;
            profileCombo.SelectedItem = null;
            profileHint.Text = Loc.T("Ricetta caricata da file. Puoi modificarla e salvarla di nuovo.");
            ApplySettingsToControls(working);
            ScheduleImmediatePreview();
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.013", $"Impossibile caricare la ricetta:\n{ex.Message}"), "Studio foto", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        // The controls are read first, so the saved file matches what is on screen. A blank
        // profile name falls back to a generic default file name.
        ReadSettingsFromControls();
        SaveFileDialog dlg = new SaveFileDialog { Title = Loc.T("Salva ricetta Studio foto"), Filter = "Ricetta foto Vectorforge (*.vfphoto)|*.vfphoto|JSON (*.json)|*.json", DefaultExt = ".vfphoto", AddExtension = true, FileName = string.IsNullOrWhiteSpace(working.ProfileName) ? "Ricetta foto" : working.ProfileName };
        if (dlg.ShowDialog(dialog) != true)
            return;

        try
        {
            JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(working, options));
            profileHint.Text = Loc.T("Ricetta salvata. Il file contiene solo parametri di preparazione fotografica, non velocità o potenza laser.");
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.014", $"Impossibile salvare la ricetta:\n{ex.Message}"), "Studio foto", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        ReadSettingsFromControls();
        // The stored profile name is the selected item's tag, or "Personalizzato" when no built-in
        // profile is selected.
        working.ProfileName = (profileCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Personalizzato";
        dialog.DialogResult = true;
        dialog.Close();
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        dialog.DialogResult = false;
        dialog.Close();
    }

    // Closing the dialog stops the timer and cancels any render still running. A preview already
    // queued to run can still start after this.
    dialog.Closed += (_, __) =>
    {
        previewTimer.Stop();
        previewCts?.Cancel();
        previewCts?.Dispose();
    };

    zoomOneButton.Click += ZoomOne_Click;
    profileCombo.SelectionChanged += ProfileCombo_SelectionChanged;
    // Click is used, not Checked. Changes made in code through IsChecked in
    // ApplySettingsToControls therefore never schedule a preview.
    enabledCheck.Click += Box_Changed;
    autoLevelsCheck.Click += Box_Changed;
    analysisUi.AutoPrepareButton.Click += AutoPrepare_Click;
    analysisUi.OneToOneButton.Click += ZoomOne_Click;

    Grid middle = new Grid { Margin = new Thickness(0, 10, 0, 0) };
    // The controls column has a fixed width and the preview takes the rest of the dialog's width.
    middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(455) });
    middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    Border controlsBorder = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(213, 213, 213)), BorderThickness = new Thickness(1), Padding = new Thickness(10), Child = controls };
    Border previewBorder = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(213, 213, 213)), BorderThickness = new Thickness(1), Padding = new Thickness(10), Child = preview };
    Grid.SetColumn(controlsBorder, 0); Grid.SetColumn(previewBorder, 1);
    middle.Children.Add(controlsBorder); middle.Children.Add(previewBorder);

    DockPanel footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
    StackPanel left = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    Button previewButton = Button(Loc.T("Aggiorna anteprima"), false, 170); previewButton.Click += UpdatePreview_Click; left.Children.Add(previewButton);
    Button resetButton = Button(Loc.T("Neutro"), false); resetButton.Click += Reset_Click; left.Children.Add(resetButton);
    Button loadButton = Button(Loc.T("Carica ricetta"), false, 150); loadButton.Click += Load_Click; left.Children.Add(loadButton);
    Button saveButton = Button(Loc.T("Salva ricetta"), false, 150); saveButton.Click += Save_Click; left.Children.Add(saveButton);
    footer.Children.Add(left);
    StackPanel right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
    // The apply button gets a fixed width in addition to its minimum width.
    Button okButton = Button(Loc.T("Applica all'area scelta"), true, 190); okButton.Width = 190;
    Grid.SetZIndex(okButton, 100);
    okButton.Click += Ok_Click;
    right.Children.Add(okButton);
    Button cancelButton = Button(Loc.T("Annulla"), false); cancelButton.Click += Cancel_Click; right.Children.Add(cancelButton);
    footer.Children.Add(right);

    Grid.SetRow(header, 0); Grid.SetRow(note, 1); Grid.SetRow(context, 2); Grid.SetRow(middle, 3); Grid.SetRow(footer, 4);
    root.Children.Add(header); root.Children.Add(note); root.Children.Add(context); root.Children.Add(middle); root.Children.Add(footer);
    dialog.Content = root;
    // The controls already hold these values. This call sets them again with the scheduling flag
    // raised.
    ApplySettingsToControls(working);
    previewTimer.Tick += PreviewTimer_Tick;
    // The first preview is queued on the dispatcher and runs once the modal loop started by
    // ShowDialog below processes it.
    _ = Dispatcher.BeginInvoke(new Action(async () => await UpdatePreviewNowAsync()));

    // Cancel, the window's close button or any result other than true leaves photoStudioSettings
    // and the raster unchanged.
    if (dialog.ShowDialog() != true)
        return;

    // The stored copy is taken before ApplyRasterContext is called on working, so it holds the
    // values as edited in the dialog.
    photoStudioSettings = working.Clone();
    working.ApplyRasterContext(rasterContext);
    // Delivery pixels per millimetre on each axis, with the size clamped to 0.1 mm. For example,
    // 2000 px over 100 mm gives 20 px/mm.
    double deliveryPpmX = rasterContext.DeliveryWidth / Math.Max(0.1, rasterContext.WidthMm);
    double deliveryPpmY = rasterContext.DeliveryHeight / Math.Max(0.1, rasterContext.HeightMm);

    ImagePanelCropResult crop;
    try
    {
        // The crop is taken from the full-resolution source at the physical size and the delivery
        // density. If it fails, a message is shown and nothing is committed.
        crop = CreateCenteredImagePanelCrop(
            fullSource,
            physicalWidth,
            physicalHeight,
            deliveryPpmX,
            deliveryPpmY,
            working);
    }
    catch (Exception ex)
    {
        LocalizedMessageBox.Show(this, Loc.F("Dynamic.015", $"Impossibile creare il crop studio foto corretto dalle dimensioni sorgente:\n{ex.Message}"), Loc.T("Studio foto"), MessageBoxButton.OK, MessageBoxImage.Error);
        return;
    }

    // The output bitmap is built from the crop. It is committed at the same physical size together
    // with a history entry and the crop. x, y, width and height are the enclosing class's members
    // that name the target area.
    BitmapSource prepared = CreatePhotoStudioOutputBitmap(crop.Bitmap, working);
    if (!CommitImagePanelAdjustment(
            prepared,
            physicalWidth,
            physicalHeight,
            new ImagePanelHistoryState(true, working),
            x, y, width, height,
            "studioFoto",
            crop.Crop))
    {
        LocalizedMessageBox.Show(this, Loc.T("Non posso preparare il raster nell'area scelta."), Loc.T("Studio foto"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
    }
}

/// <summary>
/// Renders the prepared image at output size for the one-to-one view. The caller fills the fields
/// before Render runs. Render has an event-handler signature, so it can be attached to an event
/// directly.
/// </summary>
private sealed class PhotoStudioOneToOnePreviewRender
{
    public PhotoStudioSettings settings;
    public BitmapSource fullSource;
    public PhotoStudioAnalysisContext context;
    public Image image;
    public TextBlock status;

    internal async void Render(object sender, RoutedEventArgs e)
    {
        try
        {
            BitmapSource rendered = await Task.Run(() =>
            {
                // The photo adjustments are applied only when enabled; otherwise the full source
                // goes through untouched. It is then sized for output from the context's physical
                // millimetres and output DPI.
                BitmapSource output = PrepareImagePanelBitmapForOutput(
                    settings.Enabled ? ProcessPhotoStudioBitmap(fullSource, settings, CancellationToken.None) : fullSource,
                    context.WidthMm,
                    context.HeightMm,
                    context.RasterSettings.OutputDpi);
                WorkspaceImageAdjustmentSettings rasterSettings = ClonePhotoStudioRasterSettings(context.RasterSettings);
                // The cloned raster settings get default photo settings. The second pass then
                // applies only the raster processing, while the photo adjustments stay with the
                // first step.
                rasterSettings.PhotoStudio = PhotoStudioSettings.CreateDefault();
                return ProcessWorkspaceImageBitmap(output, rasterSettings, false, CancellationToken.None);
            });
            // Back on the UI thread, the image and status line are updated. An exception from
            // either step is reported in the status line instead.
            image.Source = rendered;
            status.Text = Loc.F("Dynamic.101", $"100% · {rendered.PixelWidth} × {rendered.PixelHeight} px · {context.RasterSettings.OutputDpi:0.#} DPI · {PhotoStudioRasterModeLabel(context.RasterSettings.Mode)}. Usa le barre per ispezionare i punti reali.");
        }
        catch (Exception ex)
        {
            status.Text = Loc.T("Anteprima non disponibile: ") + ex.Message;
        }
    }
}

        // From MainWindow.ArtboardDesignWizard.cs: a drifted second copy of the set-up wizard
        // (the working one is OpenInitialSetupWizard_Click with InitialSetupWizardState), written against a machine and
        // material profile model that exists nowhere.
        /// <summary>
        /// Runs the three-page setup dialog modally. It returns true only when the dialog closes
        /// with DialogResult true. wizardCompleted reports whether the settings were saved. If the
        /// user cancels outside the startup gate, the state captured at entry is restored.
        /// </summary>
        private bool TryShowArtboardDesignWizard(bool firstRunMode, bool startupGateOnly, out bool wizardCompleted)
        {
            // The out parameter is set first, so it is false on every early path until a save
            // succeeds.
            wizardCompleted = false;

            // When no profile is active, the store's default profile supplies every initial field
            // value.
            var activeProfile = GetActiveMachineProfile() ?? MachineProfileStore.GetDefaultProfile();
            // The active profile id, a clone of the rigid profile and whether a client existed are
            // captured here. The cancel path at the end uses them to restore the state.
            var originalActiveProfileId = activeProfileId;
            var originalRigidProfile = rigidLaserProfile.Clone();
            var hadGrblBeforeWizard = grbl != null;

            // A stored size within 0.0001 mm of zero counts as unset and falls back to the
            // fallback work-area constants.
            var width = Math.Abs(activeProfile.WidthMm) <= 0.0001 ? FallbackWorkAreaWidthMm : activeProfile.WidthMm;
            var height = Math.Abs(activeProfile.HeightMm) <= 0.0001 ? FallbackWorkAreaHeightMm : activeProfile.HeightMm;

            var widthBox = CreateWizardTextBox(FormatWizardSizeValue(width));
            var heightBox = CreateWizardTextBox(FormatWizardSizeValue(height));
            // A negative stored power is shown as 0, with at most two decimals and a dot as
            // separator.
            var powerWattsBox = CreateWizardTextBox(Math.Max(0, activeProfile.NominalLaserPowerWatts).ToString("0.##", CultureInfo.InvariantCulture));

            var profileNameBox = CreateWizardTextBox(activeProfile.Name);
            var machineNameBox = CreateWizardTextBox(activeProfile.Name);
            var originBox = CreateWizardComboBox(
                Loc.T("Basso sinistra (0,0)"),
                Loc.T("Basso destra (X+, 0)"),
                Loc.T("Alto sinistra (0, Y+)"),
                Loc.T("Alto destra (X+, Y+)"));
            var baudBox = CreateWizardComboBox("9600", "19200", "38400", "57600", "115200", "230400", "250000");

            var speedUnitBox = CreateWizardComboBox("mm/min", LaserSpeedUnits.GetDisplayLabel(LaserSpeedUnits.MmSec));
            // The normalized unit is also kept in Tag. SetWizardSpeedUnitMode treats Tag as the
            // unit the speed boxes are currently written in, and converts from it.
            SelectSpeedUnitComboBox(speedUnitBox, LaserSpeedUnits.NormalizeSpeedUnitMode(activeProfile.SpeedUnitMode));
            speedUnitBox.Tag = LaserSpeedUnits.NormalizeSpeedUnitMode(activeProfile.SpeedUnitMode);
            var speedUnitHint = new TextBlock
            {
                Text = LaserSpeedUnits.IsMmSec(activeProfile.SpeedUnitMode)
                    ? Loc.T("Velocità inserite in mm/s. Vectorforge le convertirà in mm/min per Marlin/Prusa.")
                    : Loc.T("Velocità inserite in mm/min."),
                Foreground = Brushes.SlateGray,
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };

            var loadPhysicsBtn = CreatePrimaryButton(Loc.T("Carica parametri fisici per questo materiale"));

            var acceptLegacy = new CheckBox
            {
                Content = Loc.T("Accetto il rischio e voglio usare le impostazioni manuali"),
                IsChecked = false,
                Foreground = Brushes.SlateGray,
                Margin = new Thickness(0, 8, 0, 0)
            };

            // Travel speed cannot be typed. Only the material button writes it. The defaults of
            // 3000 and 10000 mm/min are written in the unit selected above.
            var travelSpeedBox = CreateWizardTextBox(Fmt(LaserSpeedUnits.ToDisplayUnit(3000, activeProfile.SpeedUnitMode)));
            // The travel box refuses drops, focus and typing, so only code can change it.
            travelSpeedBox.AllowDrop = false;
            travelSpeedBox.Focusable = false;
            travelSpeedBox.IsReadOnly = true;
            travelSpeedBox.Background = CreateBrushFromHex("#F1F5F9");
            travelSpeedBox.Foreground = CreateBrushFromHex("#334155");
            travelSpeedBox.BorderBrush = CreateBrushFromHex("#CBD5E1");
            var frameSpeedBox = CreateWizardTextBox(Fmt(LaserSpeedUnits.ToDisplayUnit(10000, activeProfile.SpeedUnitMode)));
            // The maximum S value shown is at least 1, even if the profile stores 0 or a negative
            // number.
            var maxSBox = CreateWizardTextBox(Math.Max(1, activeProfile.MaxSpindleSpeed).ToString(CultureInfo.InvariantCulture));
            var framePowerBox = CreateWizardTextBox("3");
            var frameRepeatBox = CreateWizardTextBox(activeProfile.FrameRepeatCount.ToString(CultureInfo.InvariantCulture));
            var laserTypeBox = CreateWizardComboBox();
            LegacyUiLocalizationBridge.ApplyLocalizedItemTemplate(laserTypeBox);
            var preferredPortBox = CreateWizardComboBox();
            LegacyUiLocalizationBridge.ApplyLocalizedItemTemplate(preferredPortBox);
            var wizardUsbSerialDriverStatusText = new TextBlock
            {
                Foreground = Brushes.SlateGray,
                FontSize = 11,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Text = Loc.T("Nessuna scansione seriale eseguita.")
            };

            var laserModeBox = CreateWizardComboBox("M3", "M4");
            var airAssistAvailableCheck = new CheckBox
            {
                Content = Loc.T("Compressore presente"),
                IsChecked = false,
                Foreground = Brushes.SlateGray,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var airAssistCommandBoxWizard = CreateWizardComboBox("M7", "M8");
            airAssistCommandBoxWizard.SelectedIndex = 0;
            airAssistCommandBoxWizard.IsEnabled = false;
            // This checkbox feeds only the rigid profile at finish. The machine profile's
            // RequireFrameBeforeLaser is set to true there regardless of it.
            var requireFrameCheck = CreateWizardCheckBox("Richiedi una cornice completa andata-ritorno prima del laser reale", false);
            var homeOnConnectCheck = CreateWizardCheckBox("Consenti esplicitamente il homing/ricalibrazione al pulsante Connetti", false);
            var blockOutsideCheck = CreateWizardCheckBox("Blocca start se il disegno esce dall'area di lavoro", activeProfile.BlockJobsOutsideWork);
            // The language comes from the saved settings, with "it" as the default when none is
            // stored, and is passed back unchanged when the wizard saves.
            var appLanguage = SettingsService.Load()?.Language ?? "it";

            var wizardDialog = new Window
            {
                Title = Loc.T("Wizard iniziale Vectorforge"),
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 820,
                Height = 720,
                MinWidth = 680,
                MinHeight = 650,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                Background = Brushes.White,
                ShowInTaskbar = false,
                FontFamily = new FontFamily("Segoe UI")
            };
            // The preferred size depends on whether this is the first run. The second size is the
            // minimum size.
            ConfigureDialogWindowState(wizardDialog, firstRunMode
                ? new Size(900, 800)
                : new Size(860, 740), new Size(680, 650));

            // Both layout flags are read once, here, from the dialog's size at this moment.
            // Resizing the dialog later does not change card, button or field layout.
            var compactWizard = wizardDialog.Height <= 700;
            var idleButtonBackground = CreateBrushFromHex("#FFFFFF");
            var panelBorder = CreateBrushFromHex("#E2E8F0");
            var buttonForeground = CreateBrushFromHex("#334155");
            var stackWizardFields = wizardDialog.ActualWidth <= 720;
            var subtleForeground = CreateBrushFromHex("#64748B");
            var panelBackground = Brushes.White;
            var inputBackground = CreateBrushFromHex("#FFFFFF");
            var inputForeground = Brushes.SlateGray;
            var inputBorder = CreateBrushFromHex("#CBD5E1");
            var primaryForeground = CreateBrushFromHex("#0F172A");
            var accentBackground = CreateBrushFromHex("#2563EB");
            var accentBorder = CreateBrushFromHex("#1D4ED8");
            var disabledInputBackground = CreateBrushFromHex("#F1F5F9");
            var disabledInputForeground = subtleForeground;
            // Set by the checkbox handlers below whenever the check changes.
            var blockOutsideCheckChanged = false;
            var updatingWizardSpeedUnit = false;
            // currentStep runs from 0 to 2, one value per page. completed becomes true only after
            // the settings are saved successfully.
            var currentStep = 0;
            var completed = false;

            var pageOne = new StackPanel();
            pageOne.Children.Add(CreateSectionCard(
                Loc.T("Profilo macchina laser"),
                Loc.T("Nome memorizzato di questa configurazione macchina."),
                machineNameBox));

            pageOne.Children.Add(CreateSectionCard(
                Loc.T("Informazioni profilo"),
                Loc.T("Il profilo viene salvato con questo nome."),
                profileNameBox));

            // The dimensions card and the serial card are grouped under one panel on page one. The
            // USB driver card is appended to page one further down.
            var combinedDimensionsCard = new StackPanel();
            combinedDimensionsCard.Children.Add(CreateSectionCard(
                Loc.T("Dimensioni lavoro"),
                LaserSpeedUnits.IsMmSec(activeProfile.SpeedUnitMode)
                    ? Loc.T("Definisci l'area utile X/Y e unità, velocità e origine del controller.")
                    : Loc.T("Definisci l'area utile X/Y e l'origine del controller."),
                CreateDimensionGridInline(
                    CreateWizardFieldWithInlineUnit(Loc.T("Larghezza area"), widthBox, Loc.T("mm")),
                    CreateWizardFieldWithInlineUnit(Loc.T("Altezza area"), heightBox, Loc.T("mm")),
                    CreateWizardField(Loc.T("Unità velocità"), speedUnitBox),
                    CreateWizardField(Loc.T("Origine zero"), originBox))));
            combinedDimensionsCard.Children.Add(CreateSectionCard(
                Loc.T("Connessione seriale controller"),
                Loc.T("Porta preferita e baudrate per GRBL o rete/controllo compatibile."),
                CreateResponsiveFieldGrid(
                    CreateWizardField(Loc.T("Porta preferita"), preferredPortBox),
                    CreateWizardField(Loc.T("Baudrate"), baudBox))));
            pageOne.Children.Add(combinedDimensionsCard);

            var pageTwo = new StackPanel();
            pageTwo.Children.Add(CreateSectionCard(
                Loc.T("Avviso iniziale e aggiornamento fisico"),
                Loc.T("Leggi attentamente le avvertenze prima di proseguire."),
                new StackPanel
                {
                    Children =
                    {
                        CreateWizardReadableText(Loc.T("Aggiorna i parametri fisici prima dei lavori reali: lo stato iniziale Vectorforge considera il laser spento e S=0."), 12, CreateBrushFromHex("#DC2626"), FontWeights.SemiBold),
                        CreateWizardReadableText(Loc.T("Dopo la connessione la macchina non si muove e non viene lanciato il job: servono prima READ MODE, cornice valida e start manuale."), 12, CreateBrushFromHex("#DC2626"), FontWeights.SemiBold),
                        CreateWizardReadableText(Loc.T("Attivazioni, machine preset, scrub e puntamenti mirror-aware richiedono modalità dedicate e warning preflight."), 12, CreateBrushFromHex("#DC2626"), FontWeights.SemiBold),
                        LoadPhysicsButtonHost(loadPhysicsBtn),
                        acceptLegacy,
                        CreateWizardReadableText(Loc.T("Conferma il modello laser specifico prima di continuare."), 11, CreateBrushFromHex("#DC2626"), FontWeights.SemiBold, new Thickness(0, 6, 0, 0))
                    }
                }));

            var pageThree = new StackPanel();
            pageThree.Children.Add(CreateSectionCard(
                Loc.T("Test cornice sicuro"),
                Loc.T("Controlli potenza/velocità di test senza accensione reale durante la cornice."),
                CreateResponsiveFieldGrid(
                    CreateWizardField(Loc.T("G0 marcia a vuoto (mm/min)"), travelSpeedBox),
                    CreateWizardField(Loc.T("Test cornice (mm/min)"), frameSpeedBox),
                    CreateWizardField(Loc.T("Potenza test cornice (%)"), framePowerBox),
                    CreateWizardField(Loc.T("S max macchina"), maxSBox),
                    CreateWizardField(Loc.T("Ripetizioni cornice"), frameRepeatBox),
                    CreateWizardField(Loc.T("Tipo laser"), laserTypeBox),
                    CreateWizardField(Loc.T("Potenza nominale laser (W)"), powerWattsBox))));
            pageThree.Children.Add(CreateSectionCard(
                Loc.T("Regole sicurezza"),
                Loc.T("Keep-Alive, compressore, ciclo anti-fuga e limiti su disegni fuori area."),
                new StackPanel
                {
                    Children =
                    {
                        CreateResponsiveFieldGrid(CreateWizardField(Loc.T("Comando asse terzo spindle/accessorio"), laserModeBox), speedUnitHint),
                        airAssistAvailableCheck,
                        CreateWizardField(Loc.T("Comando compressore"), airAssistCommandBoxWizard),
                        requireFrameCheck,
                        homeOnConnectCheck,
                        blockOutsideCheck
                    }
                }));

            var wizardScrollViewer = new ScrollViewer
            {
                Content = pageOne,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 6, 0)
            };

            var stepOneGrid = new Grid();
            stepOneGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            stepOneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stepOneGrid.Children.Add(wizardScrollViewer);

            // Pages two and three are wrapped in their own grids and placed in the same cell as
            // page one's scroller. Only visibility decides which page shows.
            var secondPageWrappedPage = CreateWizardSecondPage(pageTwo);
            var secondPageGrid = secondPageWrappedPage.grid;
            Grid.SetRow(secondPageWrappedPage.scroll, 0);
            // Both later pages start collapsed. Loaded, Back and Next switch the visibility
            // between the three pages.
            secondPageGrid.Visibility = Visibility.Collapsed;
            stepOneGrid.Children.Add(secondPageGrid);

            var thirdPageWrappedPage = CreateWizardSecondPage(pageThree);
            var thirdPageGrid = thirdPageWrappedPage.grid;
            Grid.SetRow(thirdPageWrappedPage.scroll, 0);
            thirdPageGrid.Visibility = Visibility.Collapsed;
            stepOneGrid.Children.Add(thirdPageGrid);

            var backBtn = CreateSecondaryButton(Loc.T("Indietro"));
            var nextBtn = CreatePrimaryButton(Loc.T("Avanti") + " " + Loc.T("CHIUDI WIZARD E APRI VECTORFORGE"));
            var finishBtn = CreatePrimaryButton(Loc.T("Completa e carica impostazioni"));

            var stepText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.SlateGray,
                FontSize = 12
            };

            wizardDialog.Background = CreateBrushFromHex("#F8FAFC");

            // The action row has five columns: step text, Back, the status text (which takes the
            // spare width and is added below), Next and Finish.
            var actionsGrid = new Grid();
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            stepText.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(stepText, 0);
            actionsGrid.Children.Add(stepText);

            Grid.SetColumn(backBtn, 1);
            actionsGrid.Children.Add(backBtn);

            Grid.SetColumn(nextBtn, 3);
            actionsGrid.Children.Add(nextBtn);

            Grid.SetColumn(finishBtn, 4);
            // Finish stays hidden until the last page is reached.
            finishBtn.Visibility = Visibility.Collapsed;
            actionsGrid.Children.Add(finishBtn);

            Grid.SetRow(actionsGrid, 1);
            stepOneGrid.Children.Add(actionsGrid);

            wizardDialog.Content = stepOneGrid;

            // The compressor command can be chosen only while the compressor checkbox is ticked.
            airAssistAvailableCheck.Checked += (_, _) => airAssistCommandBoxWizard.IsEnabled = true;
            airAssistAvailableCheck.Unchecked += (_, _) => airAssistCommandBoxWizard.IsEnabled = false;
            // Any change of the outside-area check, either way, sets the flag.
            blockOutsideCheck.Checked += (_, _) => blockOutsideCheckChanged = true;
            blockOutsideCheck.Unchecked += (_, _) => blockOutsideCheckChanged = true;

            var wizardStatusText = new TextBlock
            {
                Foreground = CreateBrushFromHex("#DC2626"),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(wizardStatusText, 2);
            actionsGrid.Children.Add(wizardStatusText);

            // Switches the unit of the speed boxes. It returns early when the stored unit and the
            // combo already match. Otherwise it raises the guard, converts both boxes from the old
            // unit in Tag to the new one, selects the new unit and updates the hint. For example,
            // 3000 mm/min becomes 50 mm/s.
            void SetWizardSpeedUnitMode(string requestedMode, bool convertExistingValues)
            {
                var previousMode = speedUnitBox.Tag as string ?? "mm/min";
                var nextMode = LaserSpeedUnits.NormalizeSpeedUnitMode(requestedMode);
                if (previousMode == nextMode && MainWindow.IsSpeedUnitComboBoxSelectionMode(speedUnitBox, nextMode))
                {
                    return;
                }

                // The guard stops this method's own combo selection from re-entering it through
                // the SelectionChanged handlers.
                updatingWizardSpeedUnit = true;
                try
                {
                    if (convertExistingValues)
                    {
                        MainWindow.ConvertSpeedTextBoxUnit(travelSpeedBox, previousMode, nextMode);
                        MainWindow.ConvertSpeedTextBoxUnit(frameSpeedBox, previousMode, nextMode);
                    }

                    MainWindow.SelectSpeedUnitComboBox(speedUnitBox, nextMode);
                    speedUnitBox.Tag = nextMode;
                    speedUnitHint.Text = LaserSpeedUnits.IsMmSec(nextMode)
                        ? Loc.T("Velocità inserite in mm/s. Nel G-code GRBL Vectorforge scriverà F in mm/min.")
                        : Loc.T("Velocità inserite in mm/min, formato nativo del feedrate F di GRBL.");
                }
                finally
                {
                    updatingWizardSpeedUnit = false;
                }
            }

            // Checks the fields in order and stops at the first failure with its message. A comma
            // is accepted as the decimal point, so "12,5" is read as 12.5, while "1,000.5" turns
            // into "1.000.5" and is rejected.
            bool ValidateWizardInputs()
            {
                wizardStatusText.Text = string.Empty;

                if (!double.TryParse((widthBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedW) || parsedW <= 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una larghezza area valida maggiore di zero.");
                    return false;
                }

                if (!double.TryParse((heightBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedH) || parsedH <= 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci un'altezza area valida maggiore di zero.");
                    return false;
                }

                if (!double.TryParse((powerWattsBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedPowerWatts) || parsedPowerWatts < 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una potenza nominale valida.");
                    return false;
                }

                // S max must parse as a positive integer, so "1000.5" is rejected.
                if (!int.TryParse(maxSBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMaxS) || parsedMaxS <= 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci un valore S-max valido maggiore di zero.");
                    return false;
                }

                var selectedSpeedUnit = MainWindow.ReadSpeedUnitComboBox(speedUnitBox);
                // Both speeds are parsed in the unit the combo currently shows.
                if (!LaserSpeedUnits.TryParseDisplaySpeed(travelSpeedBox.Text, selectedSpeedUnit, out var parsedTravelSpeed) || parsedTravelSpeed <= 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una velocità G0 valida maggiore di zero.");
                    return false;
                }

                if (!LaserSpeedUnits.TryParseDisplaySpeed(frameSpeedBox.Text, selectedSpeedUnit, out var parsedFrameSpeed) || parsedFrameSpeed <= 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una velocità test cornice valida maggiore di zero.");
                    return false;
                }

                // Frame power must be between 0.1 and 10 percent, both limits included.
                if (!double.TryParse((framePowerBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedFramePower) || parsedFramePower < 0.1 || parsedFramePower > 10)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una potenza test cornice tra 0,1% e 10%.");
                    return false;
                }

                return true;
            }

            // A unit picked by the user converts the existing speed values. A selection made by
            // SetWizardSpeedUnitMode itself is skipped by the guard.
            speedUnitBox.SelectionChanged += (_, _) =>
            {
                if (!updatingWizardSpeedUnit)
                {
                    SetWizardSpeedUnitMode(MainWindow.ReadSpeedUnitComboBox(speedUnitBox), convertExistingValues: true);
                }
            };
            // Picking a laser type switches the speed unit to that type's preferred unit and
            // converts the existing speeds.
            laserTypeBox.SelectionChanged += (_, _) =>
            {
                if (!updatingWizardSpeedUnit)
                {
                    SetWizardSpeedUnitMode(LaserSpeedUnits.GetPreferredSpeedUnitForLaserType(MainWindow.ReadLaserTypeComboBox(laserTypeBox)), convertExistingValues: true);
                }
            };
            // Keeps the current port selection while the combo is repopulated. It lists the
            // distinct, non-blank port names, sorted without regard to case, for the status text.
            // Any error ends up in the status text instead of propagating.
            var RefreshSerialPortOptions = new Action(() =>
            {
                try
                {
                    var selectedPort = MainWindow.ReadPreferredPortName(preferredPortBox);
                    var ports = SerialPort.GetPortNames()
                        .Where(port => !string.IsNullOrWhiteSpace(port))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
                        .ToArray();

                    MainWindow.PopulatePreferredPortComboBox(preferredPortBox, selectedPort);
                    wizardUsbSerialDriverStatusText.Text = ports.Length == 0
                        ? Loc.K("USBDriver.NoPorts")
                        : Loc.F("Porte COM rilevate: {0}", string.Join(", ", ports));
                }
                catch (Exception ex)
                {
                    wizardUsbSerialDriverStatusText.Text = Loc.F("Non è stato possibile leggere le porte COM: {0}", ex.Message);
                }
            });

            // The list is refreshed every time the drop-down opens, so newly connected adapters
            // appear without a manual scan.
            preferredPortBox.DropDownOpened += (_, _) => RefreshSerialPortOptions();

            var scanSerialButton = new Button
            {
                Content = LegacyUiLocalizationBridge.Localize("Scansiona COM / Ponte USB-seriale"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 10, 0, 0),
                Background = CreateBrushFromHex("#FFFFFF"),
                Foreground = CreateBrushFromHex("#0F172A"),
                BorderBrush = CreateBrushFromHex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            scanSerialButton.Click += (_, _) => RefreshSerialPortOptions();

            var officialUsbDriverButton = new Button
            {
                Content = LegacyUiLocalizationBridge.Localize("Apri pagina driver ufficiale WCH/CH341"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 10, 10, 0),
                Background = CreateBrushFromHex("#FFFFFF"),
                Foreground = CreateBrushFromHex("#0F172A"),
                BorderBrush = CreateBrushFromHex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            officialUsbDriverButton.Click += (_, _) =>
            {
                try
                {
                    // Shell execution hands the target to the system's default handler. A failure
                    // shows a warning instead of propagating.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://www.wch-ic.com/downloads/CH341SER_EXE.html",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    LocalizedMessageBox.Show(wizardDialog, Loc.F("Non è stato possibile aprire la pagina del driver ufficiale.\n\n{0}", ex.Message), Loc.K("USBDriver.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            var openDeviceManagerButton = new Button
            {
                Content = LegacyUiLocalizationBridge.Localize("Apri Gestione dispositivi Windows"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(14, 7, 14, 7),
                Margin = new Thickness(0, 10, 10, 0),
                Background = CreateBrushFromHex("#FFFFFF"),
                Foreground = CreateBrushFromHex("#0F172A"),
                BorderBrush = CreateBrushFromHex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            openDeviceManagerButton.Click += (_, _) =>
            {
                try
                {
                    // The management console file is also opened through the shell, with the same
                    // warning on failure.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "devmgmt.msc",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    LocalizedMessageBox.Show(wizardDialog, Loc.F("Non è stato possibile aprire Gestione dispositivi.\n\n{0}", ex.Message), Loc.K("USBDriver.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            // The first scan runs before the dialog is shown, so the port list and status text
            // start filled.
            RefreshSerialPortOptions();

            // After a successful save the handler does nothing. It never sets Cancel, so it does
            // not block closing.
            wizardDialog.Closing += (_, eventArgs) =>
            {
                if (completed)
                {
                    return;
                }

                if (startupGateOnly)
                {
                    completed = false;
                }
            };

            TextBox CreateWizardReadOnlyTextBox(string value)
            {
                // A text box styled with the palette captured above and given a minimum width of
                // 150.
                return new TextBox
                {
                    Text = value,
                    Background = inputBackground,
                    Foreground = inputForeground,
                    BorderBrush = inputBorder,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(9, 6, 9, 6),
                    Margin = new Thickness(0, 6, 0, 0),
                    MinWidth = 150
                };
            }

            CheckBox CreateReadableCheckBox(string content, bool checkedValue)
            {
                return new CheckBox
                {
                    Content = Loc.T(content),
                    IsChecked = checkedValue,
                    Foreground = primaryForeground,
                    Margin = new Thickness(0, 8, 0, 0)
                };
            }

            // Items are added after the localized template and the readable style are applied,
            // with the palette's brushes.
            ComboBox CreateReadableComboBox(params object[] items)
            {
                var combo = new ComboBox
                {
                    Padding = new Thickness(8, 5, 30, 5),
                    Margin = new Thickness(0, 6, 0, 0),
                    MinWidth = 180,
                    MinHeight = 30,
                    MaxDropDownHeight = 420
                };

                LegacyUiLocalizationBridge.ApplyLocalizedItemTemplate(combo);
                MainWindow.ApplyVectorforgeReadableComboBoxStyle(combo, inputBackground, inputForeground, inputBorder, accentBackground, accentBorder, disabledInputBackground, disabledInputForeground);
                foreach (var item in items)
                {
                    combo.Items.Add(item);
                }

                return combo;
            }

            // Buttons are smaller in the compact layout: 34 instead of 38 high, with a 104 instead
            // of 130 minimum width.
            Button CreateWizardButton(string content, bool primary = false)
            {
                return new Button
                {
                    Content = Loc.T(content),
                    Height = compactWizard ? 34 : 38,
                    MinWidth = compactWizard ? 104 : 130,
                    Margin = new Thickness(0, 0, 8, 0),
                    Padding = new Thickness(compactWizard ? 10 : 16, 0, compactWizard ? 10 : 16, 0),
                    Background = primary ? accentBackground : idleButtonBackground,
                    BorderBrush = primary ? accentBorder : panelBorder,
                    BorderThickness = new Thickness(1),
                    Foreground = primary ? Brushes.White : buttonForeground,
                    FontWeight = primary ? FontWeights.SemiBold : FontWeights.Medium,
                    Cursor = Cursors.Hand
                };
            }

            // In stacked layout there is one full-width column. Otherwise there is a fixed
            // 240-unit label column and a column for the editor.
            Grid CreateWizardFormGrid()
            {
                var grid = new Grid();
                if (stackWizardFields)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }
                else
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }

                return grid;
            }

            // Stacked mode puts the label in row × 2 and the editor in the row below; row 3 uses
            // rows 6 and 7. Side-by-side mode puts both in the same row. Rows are added until the
            // editor's row exists.
            void AddWizardFormRow(Grid grid, int row, string label, UIElement editor)
            {
                var rowIndex = stackWizardFields ? row * 2 : row;
                var editorRow = stackWizardFields ? rowIndex + 1 : row;
                while (grid.RowDefinitions.Count <= editorRow)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }

                var labelBlock = new TextBlock
                {
                    Text = Loc.T(label),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = subtleForeground,
                    Margin = stackWizardFields
                        ? new Thickness(0, 10, 0, 0)
                        : new Thickness(0, 10, 12, 0)
                };

                Grid.SetRow(labelBlock, rowIndex);
                grid.Children.Add(labelBlock);

                Grid.SetRow(editor, editorRow);
                Grid.SetColumn(editor, stackWizardFields ? 0 : 1);
                grid.Children.Add(editor);
            }

            // Builds a bordered card with a title, a subtitle and the content below them. Padding,
            // corner radius, spacing and title size shrink in the compact layout.
            Border CreateSectionCard(string title, string subtitle, UIElement content)
            {
                var border = new Border
                {
                    Background = panelBackground,
                    BorderBrush = panelBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(compactWizard ? 8 : 10),
                    Padding = new Thickness(compactWizard ? 10 : 18),
                    Margin = new Thickness(0, 0, 0, compactWizard ? 10 : 14)
                };

                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = Loc.T(title),
                    FontSize = compactWizard ? 16 : 18,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = primaryForeground
                });
                stack.Children.Add(new TextBlock
                {
                    Text = Loc.T(subtitle),
                    Foreground = subtleForeground,
                    Margin = new Thickness(0, 5, 0, compactWizard ? 9 : 14),
                    TextWrapping = TextWrapping.Wrap
                });
                stack.Children.Add(content);

                border.Child = stack;
                return border;
            }

            // This card's port combo is a separate combo, filled from the rigid profile's
            // preferred port. The scan button refreshes preferredPortBox, not this combo.
            var wizardUsbSerialDriverCard = CreateSectionCard(Loc.T("USB seriale / Driver COM"), Loc.T("Driver NAT9408L/StellLaser, scansione porte e stato iniziale prima dello sblocco macchina."), new StackPanel
            {
                Children =
                {
                    CreateWizardReadableText(Loc.T("Per connettere una macchina laser o un ponte USB-seriale (incluso NAT9408L/StellLaser), Vectorforge deve poter aprire la porta seriale Windows corrispondente. Il driver è installato?"), 12, subtleForeground, FontWeights.Normal, new Thickness(0, 0, 0, 10), true),
                    CreateResponsiveFieldGrid(
                        CreateWizardField(Loc.T("Permesso PnP USB seriale"), CreateWizardPreferredPortComboBox(rigidLaserProfile.PreferredPort)),
                        CreateWizardField(Loc.T("Scansiona porte COM"), scanSerialButton)),
                    new WrapPanel
                    {
                        Margin = new Thickness(0, 12, 0, 0),
                        Children =
                        {
                            officialUsbDriverButton,
                            openDeviceManagerButton
                        }
                    },
                    wizardUsbSerialDriverStatusText
                }
            });

            pageOne.Children.Add(wizardUsbSerialDriverCard);

            // The travel box is now disabled as well as read-only, with the dialog's disabled
            // colours.
            travelSpeedBox.IsEnabled = false;
            travelSpeedBox.IsReadOnly = true;
            travelSpeedBox.Background = disabledInputBackground;
            travelSpeedBox.Foreground = disabledInputForeground;
            travelSpeedBox.BorderBrush = panelBorder;

            // Picks the material: first the preset whose id matches the profile's assigned
            // material, ignoring case, then currentMaterial, then the store's default. It becomes
            // currentMaterial, which Finish uses later. The travel and frame speeds come from the
            // material or fall back to the profile, and are limited by the machine maximum.
            loadPhysicsBtn.Click += (_, _) =>
            {
                try
                {
                    var materialPreset = activeProfile.AssignedMaterialId;
                    var material = GetDefaultCultMaterialPresets()
                        .FirstOrDefault(candidate => string.Equals(candidate.Id, materialPreset, StringComparison.OrdinalIgnoreCase))
                        ?? currentMaterial
                        ?? MaterialPresetStore.GetDefaultMaterial();

                    currentMaterial = material;

                    // Travel uses the material's ideal speed when positive, else the profile's
                    // speed with at least 1. Frame uses its own ideal when positive, else the
                    // travel value.
                    var idealTravel = material.IdealTravelSpeed > 0
                        ? material.IdealTravelSpeed
                        : Math.Max(1, activeProfile.SpeedMmMin);
                    var idealFrame = material.IdealFrameSpeed > 0
                        ? material.IdealFrameSpeed
                        : idealTravel;

                    travelSpeedBox.Text = Math.Max(1, LimitSpeedToMachineMaximum(idealTravel, activeProfile.SpeedMmMin)).ToString(CultureInfo.InvariantCulture);
                    frameSpeedBox.Text = Math.Max(1, LimitSpeedToMachineMaximum(idealFrame, activeProfile.SpeedMmMin)).ToString(CultureInfo.InvariantCulture);
                    // The two speeds just written are in mm/min, whatever unit the combo shows.
                    speedUnitBox.Tag = LaserSpeedUnits.MmMin;

                    // The material's ideal frame power takes precedence, then its default percent.
                    // If neither is positive, the box keeps its text.
                    if (material.IdealFramePowerPercent > 0)
                    {
                        framePowerBox.Text = material.IdealFramePowerPercent.ToString("0.##", CultureInfo.InvariantCulture);
                    }
                    else if (material.DefaultPct > 0)
                    {
                        framePowerBox.Text = material.DefaultPct.ToString("0.##", CultureInfo.InvariantCulture);
                    }

                    // The repeat count changes only when the material gives a positive value.
                    if (material.IdealFrameRepeat > 0)
                    {
                        frameRepeatBox.Text = material.IdealFrameRepeat.ToString(CultureInfo.InvariantCulture);
                    }

                    // The unit is switched to the material's preferred one, converting the mm/min
                    // numbers just written: 3000 mm/min becomes 50 mm/s.
                    SetWizardSpeedUnitMode(LaserSpeedUnits.GetPreferredSpeedUnitForLaserType(material.LaserType), convertExistingValues: true);

                    // The material's max S is used when positive, else the profile's, and the
                    // result is at least 1.
                    var maxSValue = material.MaxSValue > 0
                        ? material.MaxSValue
                        : Math.Max(1, activeProfile.MaxSpindleSpeed);

                    maxSBox.Text = Math.Max(1, maxSValue).ToString(CultureInfo.InvariantCulture);
                    laserModeBox.Text = material.LaserType == LaserOperationType.Marlin
                        ? "M3"
                        : material.ModeCommand;

                    wizardStatusText.Text = Loc.F("Parametri caricati: {0}", material.DisplayName);
                }
                catch (Exception ex)
                {
                    wizardStatusText.Text = Loc.F("Impossibile caricare i parametri fisici: {0}", ex.Message);
                }
            };

            // Back always returns to page one, from page two or page three, and hides Finish
            // again.
            backBtn.Click += (_, _) =>
            {
                currentStep = 0;
                wizardScrollViewer.Visibility = Visibility.Visible;
                secondPageGrid.Visibility = Visibility.Collapsed;
                thirdPageGrid.Visibility = Visibility.Collapsed;
                nextBtn.Visibility = Visibility.Visible;
                finishBtn.Visibility = Visibility.Collapsed;
            };

            // Page one checks only the width and height before moving on. Page two moves to page
            // three and swaps Next for Finish.
            nextBtn.Click += (_, _) =>
            {
                if (currentStep == 0)
                {
                    wizardStatusText.Text = string.Empty;

                    if (!double.TryParse((widthBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedW) || parsedW <= 0)
                    {
                        wizardStatusText.Text = Loc.T("Inserisci una larghezza area valida maggiore di zero.");
                        return;
                    }

                    if (!double.TryParse((heightBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedH) || parsedH <= 0)
                    {
                        wizardStatusText.Text = Loc.T("Inserisci un'altezza area valida maggiore di zero.");
                        return;
                    }

                    currentStep = 1;
                    wizardScrollViewer.Visibility = Visibility.Collapsed;
                    secondPageGrid.Visibility = Visibility.Visible;
                    nextBtn.Visibility = Visibility.Visible;
                    finishBtn.Visibility = Visibility.Collapsed;
                    return;
                }

                if (currentStep == 1)
                {
                    currentStep = 2;
                    secondPageGrid.Visibility = Visibility.Collapsed;
                    thirdPageGrid.Visibility = Visibility.Visible;
                    finishBtn.Visibility = Visibility.Visible;
                    nextBtn.Visibility = Visibility.Collapsed;
                    return;
                }

                // Reached only if Next is clicked while on the last page. This restores Next and
                // hides Finish.
                nextBtn.Visibility = Visibility.Visible;
                finishBtn.Visibility = Visibility.Collapsed;
            };

            // Repeats every field check, then requires the risk checkbox. It then builds the new
            // machine profile from a clone and a rigid profile from the serial and safety choices,
            // and saves both. The dialog closes only when saving succeeds.
            finishBtn.Click += (_, _) =>
            {
                wizardStatusText.Text = string.Empty;

                if (!double.TryParse((widthBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedW) || parsedW <= 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una larghezza area valida maggiore di zero.");
                    return;
                }

                if (!double.TryParse((heightBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedH) || parsedH <= 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci un'altezza area valida maggiore di zero.");
                    return;
                }

                if (!double.TryParse((powerWattsBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedPowerWatts) || parsedPowerWatts < 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una potenza nominale valida.");
                    return;
                }

                if (!int.TryParse(maxSBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMaxS) || parsedMaxS <= 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci un valore S-max valido maggiore di zero.");
                    return;
                }

                var selectedSpeedUnit = MainWindow.ReadSpeedUnitComboBox(speedUnitBox);
                if (!LaserSpeedUnits.TryParseDisplaySpeed(travelSpeedBox.Text, selectedSpeedUnit, out var parsedTravelSpeed) || parsedTravelSpeed <= 0)
                {
                    wizardStatusText.Text = Loc.F("Inserisci una velocità G0 valida maggiore di zero in {0}.", LaserSpeedUnits.GetDisplayLabel(selectedSpeedUnit));
                    return;
                }

                if (!LaserSpeedUnits.TryParseDisplaySpeed(frameSpeedBox.Text, selectedSpeedUnit, out var parsedFrameSpeed) || parsedFrameSpeed <= 0)
                {
                    wizardStatusText.Text = Loc.F("Inserisci una velocità test cornice valida maggiore di zero in {0}.", LaserSpeedUnits.GetDisplayLabel(selectedSpeedUnit));
                    return;
                }

                if (!double.TryParse((framePowerBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedFramePower) || parsedFramePower < 0.1 || parsedFramePower > 10)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una potenza test cornice tra 0,1% e 10%.");
                    return;
                }

                // A null check state counts as unticked, so this confirmation must be ticked
                // explicitly.
                if (!acceptLegacy.IsChecked.GetValueOrDefault())
                {
                    wizardStatusText.Text = Loc.T("Conferma il check di sicurezza prima di continuare.");
                    return;
                }

                var languageAwareDefaultMaterial = currentMaterial ?? MaterialPresetStore.GetDefaultMaterial();
                // Falls back to the profile's origin when no origin is selected.
                var originProfile = originBox.SelectedItem as string;
                // A clone is changed, so the active profile stays as captured at entry until the
                // snapshot is saved.
                var desiredActiveProfile = activeProfile.Clone();
                // A blank name keeps the existing profile name. Any other name is trimmed.
                desiredActiveProfile.Name = string.IsNullOrWhiteSpace(profileNameBox.Text)
                    ? activeProfile.Name
                    : profileNameBox.Text.Trim();
                desiredActiveProfile.WidthMm = parsedW;
                desiredActiveProfile.HeightMm = parsedH;
                desiredActiveProfile.OriginMode = originProfile ?? activeProfile.OriginMode;
                desiredActiveProfile.BlockJobsOutsideWork = blockOutsideCheck.IsChecked.GetValueOrDefault();
                // Both speeds are stored at least 1, and frame power is clamped again between 0.1
                // and 10.
                desiredActiveProfile.SpeedMmMin = Math.Max(1, parsedTravelSpeed);
                desiredActiveProfile.FrameSpeedMmMin = Math.Max(1, parsedFrameSpeed);
                desiredActiveProfile.FramePowerPercent = Math.Clamp(parsedFramePower, 0.1, 10);
                // An unparsable repeat count keeps the profile's previous count. The result is at
                // least 1, so "0" is stored as 1.
                desiredActiveProfile.FrameRepeatCount = Math.Max(1, int.TryParse((frameRepeatBox.Text ?? string.Empty).Trim(), out var parsedFrameRepeats) ? parsedFrameRepeats : activeProfile.FrameRepeatCount);
                desiredActiveProfile.MaxSpindleSpeed = parsedMaxS;
                desiredActiveProfile.SpindleOnCommand = activeProfile.SpindleOnCommand;
                // The ring counts as configured only when both ring dimensions differ from zero by
                // more than 0.0001.
                desiredActiveProfile.IsRingConfigured = Math.Abs(activeProfile.RingWidthMm) > 0.0001
                                                        && Math.Abs(activeProfile.RingHeightMm) > 0.0001;
                desiredActiveProfile.HomeOnConnect = homeOnConnectCheck.IsChecked.GetValueOrDefault();
                desiredActiveProfile.RequireFrameBeforeLaser = true;
                desiredActiveProfile.AssignedMaterialId = languageAwareDefaultMaterial.Id;
                desiredActiveProfile.AssignedMaterialName = languageAwareDefaultMaterial.DisplayName;
                desiredActiveProfile.ModeCommand = MainWindow.ReadLaserModeComboBox(laserModeBox);
                desiredActiveProfile.Gcode.LaserType = MathLaserOperationType.M3NotSupported;
                desiredActiveProfile.SpeedUnitMode = selectedSpeedUnit;
                desiredActiveProfile.NominalLaserPowerWatts = Math.Max(0, parsedPowerWatts);
                desiredActiveProfile.PowerUnitMode = LaserSpeedUnits.DefaultPowerUnit;
                desiredActiveProfile.AirAssistAvailable = airAssistAvailableCheck.IsChecked.GetValueOrDefault();
                // With air assist ticked, the compressor combo's text is used, or "M7" when it is
                // blank. Without air assist, "None" is stored.
                desiredActiveProfile.M7CommandMode = airAssistAvailableCheck.IsChecked.GetValueOrDefault()
                    ? (string.IsNullOrWhiteSpace(airAssistCommandBoxWizard.Text) ? "M7" : airAssistCommandBoxWizard.Text.Trim())
                    : "None";

                var selectedPort = WorkspaceCoordinateFormatter.NormalizePreferredSerialPortSelection(MainWindow.ReadPreferredPortName(preferredPortBox));
                var selectedBaud = MainWindow.ReadWizardBaudRate(baudBox);
                var laserRigidProfile = new RigidLaserProfile
                {
                    PreferredPort = selectedPort,
                    Baud = selectedBaud,
                    LaserMode = MainWindow.ReadLaserModeComboBox(laserModeBox),
                    AirAssistAvailable = airAssistAvailableCheck.IsChecked.GetValueOrDefault(),
                    RequireFrameFirst = requireFrameCheck.IsChecked.GetValueOrDefault(),
                    HomeOnConnect = homeOnConnectCheck.IsChecked.GetValueOrDefault()
                };

                try
                {
                    // The material type falls back to Marlin when no material is set. The last
                    // laser mode comes from saved settings, with "M3 Mode" as the default.
                    SettingsService.SaveUiSnapshot(
                        currentMaterial?.LaserType ?? GRBL.Core.LaserOperationType.Marlin,
                        desiredActiveProfile,
                        laserRigidProfile,
                        FillPathCommand ?? "",
                        activeProfile.Name,
                        rigidLaserProfile.PreferredPort,
                        rigidLaserProfile.Baud,
                        SettingsService.Load()?.LastLaserMode ?? "M3 Mode",
                        MainWindow.ReadSpeedUnitComboBox(speedUnitBox),
                        parsedPowerWatts,
                        LaserSpeedUnits.DefaultPowerUnit,
                        language: appLanguage);

                    appliedProgrammingDefaults = true;
                    completed = true;

                    // Setting DialogResult closes a modal window. If setting it throws, the window
                    // is closed directly instead.
                    try
                    {
                        wizardDialog.DialogResult = true;
                    }
                    catch
                    {
                        wizardDialog.Close();
                    }
                }
                catch (Exception ex)
                {
                    // On a save failure the flag is cleared and the workspace settings are
                    // persisted with force. The error is shown in the status line and in a message
                    // box, and the dialog stays open.
                    appliedProgrammingDefaults = false;
                    PersistWorkspaceSettingsImmediately(force: true);

                    wizardStatusText.Text = Loc.F("Errore durante l'applicazione: {0}", ex.Message);
                    LocalizedMessageBox.Show(this, Loc.F("Il wizard e stato completato, ma Vectorforge non ha potuto applicare o salvare automaticamente tutte le impostazioni. Ripeti da Provider G-code > Opzioni guidate di programmazione.\n\n{0}", ex.Message), Loc.K("AppSettings.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            // Every time the dialog loads it starts on page one with Next visible.
            wizardDialog.Loaded += (_, _) =>
            {
                currentStep = 0;
                wizardScrollViewer.Visibility = Visibility.Visible;
                secondPageGrid.Visibility = Visibility.Collapsed;
                thirdPageGrid.Visibility = Visibility.Collapsed;
                nextBtn.Visibility = Visibility.Visible;
                finishBtn.Visibility = Visibility.Collapsed;
            };

            var showDialogResult = wizardDialog.ShowDialog();
            // wizardCompleted takes the value of completed, which only a successful save sets. The
            // return value depends on DialogResult instead.
            wizardCompleted = completed;

            if (showDialogResult == true)
            {
                return true;
            }

            // A cancel outside the startup gate puts the entry state back. The profile list entry
            // gets the captured profile object, the rigid profile its clone, and the material and
            // machine setup are reset. Settings are then saved again, and the serial client is
            // replaced.
            if (!startupGateOnly && !wizardCompleted)
            {
                var restoredProfileIndex = machineProfiles?.FindIndex(candidate => string.Equals(candidate.Id, originalActiveProfileId, StringComparison.OrdinalIgnoreCase)) ?? -1;
                if (restoredProfileIndex >= 0 && machineProfiles != null)
                {
                    machineProfiles[restoredProfileIndex] = activeProfile;
                }

                rigidLaserProfile = originalRigidProfile;

                RefreshCurrentMaterialFromDropdown();
                MachineSetup_ResetToDefaults();
                appliedProgrammingDefaults = false;
                SettingsService.SaveMaterialPresetLibrary(materialPresets);
                PersistWorkspaceSettingsImmediately(force: true);
                // The current client is disposed. A new, unconnected one is created only if a
                // client existed when the wizard opened.
                grbl?.Dispose();
                grbl = hadGrblBeforeWizard ? new GrblSerialClient() : null;

                return false;
            }

            return false;
        }

        /// <summary>
        /// Wraps one page in a one-row grid with a vertical scroller. Horizontal scrolling is
        /// disabled, so content wraps to the width instead.
        /// </summary>
        private (Grid grid, ScrollViewer scroll) CreateWizardSecondPage(UIElement content)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var scroll = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 6, 0)
            };

            grid.Children.Add(scroll);
            return (grid, scroll);
        }

        private static string FormatWizardSizeValue(double value)
        {
            // One decimal with a dot as separator: 300 becomes "300.0" and 12.34 becomes "12.3".
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string FormatWizardSpeedValue(double value)
        {
            // Rounds to the nearest whole number, with midpoints going to the even value, and
            // never goes below 1. So 0.4 gives "1", 2.5 gives "2" and 2999.6 gives "3000".
            return Math.Max(1, (int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        }

        private static int NormalizeWizardSpindleSpeed(double value)
        {
            // Same rounding and minimum of 1 as the speed formatter, returned as an integer.
            return Math.Max(1, (int)Math.Round(value));
        }
        private static string InferMachineBrandFromName(string machineName)
        {
            // The brand catalog is tried first. The name checks below run only if it finds no
            // match, and an empty string means no brand was recognised.
            if (BrandProfilesCatalog.TryGetByNameHint(machineName, out var hintedProfile))
            {
                return hintedProfile.BrandName;
            }

            if (LooksLikeRayDenseLaserName(machineName))
            {
                return "RayDense";
            }

            if (LooksLikeTwoTreesLaserName(machineName))
            {
                return "Two Trees";
            }

            return string.Empty;
        }

        private static bool LooksLikeRayDenseLaserName(string machineName)
        {
            if (string.IsNullOrWhiteSpace(machineName))
            {
                return false;
            }

            var normalized = machineName.Trim();

            // All checks ignore case. Besides the exact spellings, any name that contains both
            // words, in any order or apart, matches.
            return normalized.Contains("raydense", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("ray-dense", StringComparison.OrdinalIgnoreCase)
                || (normalized.Contains("ray", StringComparison.OrdinalIgnoreCase)
                    && normalized.Contains("dense", StringComparison.OrdinalIgnoreCase))
                || normalized.Contains("r32prime", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("r32 prime", StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeTwoTreesLaserName(string machineName)
        {
            if (string.IsNullOrWhiteSpace(machineName))
            {
                return false;
            }

            var normalized = machineName.Trim();

            // The last pair of checks matches any name containing both words, in any order, which
            // covers every spelling listed before it.
            return normalized.Contains("twotrees", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("two trees", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("two-trees", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("two_trees", StringComparison.OrdinalIgnoreCase)
                || (normalized.Contains("two", StringComparison.OrdinalIgnoreCase)
                    && normalized.Contains("trees", StringComparison.OrdinalIgnoreCase));
        }


        private StackPanel CreateWizardField(string label, UIElement editor)
        {
            // A small semibold label above the editor, with a bottom margin that separates stacked
            // fields.
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };

            stack.Children.Add(new TextBlock
            {
                Text = Loc.T(label),
                Foreground = CreateBrushFromHex("#64748B"),
                Margin = new Thickness(0, 0, 0, 6),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            });

            stack.Children.Add(editor);
            return stack;
        }
        /// <summary>
        /// Converts a colour string into a new solid brush. Each call creates a separate brush
        /// object.
        /// </summary>
        private static SolidColorBrush CreateBrushFromHex(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

        private static TextBlock CreateWizardReadableText(string text, double fontSize, Brush foreground, FontWeight fontWeight, Thickness? margin = null, bool wrap = true)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                Foreground = foreground,
                FontWeight = fontWeight,
                Margin = margin ?? new Thickness(0, 0, 0, 4),
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
            };
        }

        /// <summary>
        /// The fields share one row in equal columns, with a gap between them.
        /// </summary>
        private static Grid CreateResponsiveFieldGrid(params UIElement[] fields)
        {
            // Each field gets an equal star column. Every field except the last gets 12 more right
            // margin; with three fields the first two gain it. The margin is changed on the
            // element passed in.
            var grid = new Grid();
            for (int index = 0; index < fields.Length; index++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (fields[index] is FrameworkElement element && index < fields.Length - 1)
                    element.Margin = new Thickness(element.Margin.Left, element.Margin.Top, element.Margin.Right + 12, element.Margin.Bottom);
                Grid.SetColumn(fields[index], index);
                grid.Children.Add(fields[index]);
            }
            return grid;
        }

        // The unit sits to the right of the box, inside the same field.
        private StackPanel CreateWizardFieldWithInlineUnit(string label, TextBox box, string unit)
        {
            // The unit is docked to the right and added first. The text box, added last, fills the
            // remaining width.
            var row = new DockPanel();
            var unitText = new TextBlock { Text = unit, Foreground = CreateBrushFromHex("#64748B"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(unitText, Dock.Right);
            row.Children.Add(unitText);
            row.Children.Add(box);
            return CreateWizardField(label, row);
        }

        private CheckBox CreateWizardCheckBox(string content, bool isChecked)
        {
            return new CheckBox
            {
                Content = Loc.T(content),
                IsChecked = isChecked,
                Foreground = CreateBrushFromHex("#0F172A"),
                Margin = new Thickness(0, 8, 0, 0)
            };
        }

        private Grid CreateDimensionGridInline(UIElement first, UIElement second, UIElement third, UIElement fourth)
        {
            // Four equal star columns, one per element, in the order given.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(first, 0);
            Grid.SetColumn(second, 1);
            Grid.SetColumn(third, 2);
            Grid.SetColumn(fourth, 3);

            grid.Children.Add(first);
            grid.Children.Add(second);
            grid.Children.Add(third);
            grid.Children.Add(fourth);

            return grid;
        }

        private TextBox CreateWizardTextBox(string value)
        {
            return new TextBox
            {
                Text = value,
                Background = CreateBrushFromHex("#FFFFFF"),
                Foreground = Brushes.SlateGray,
                BorderBrush = CreateBrushFromHex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 6, 0, 0)
            };
        }

        private ComboBox CreateWizardPreferredPortComboBox(string selectedPortName)
        {
            // The combo is filled by the shared port filler, which receives the port to preselect.
            var combo = CreateWizardComboBox();
            MainWindow.PopulatePreferredPortComboBox(combo, selectedPortName);
            return combo;
        }

        private ComboBox CreateWizardComboBox(params object[] items)
        {
            var combo = new ComboBox
            {
                Background = CreateBrushFromHex("#FFFFFF"),
                Foreground = Brushes.SlateGray,
                BorderBrush = CreateBrushFromHex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6, 30, 6),
                Margin = new Thickness(0, 6, 0, 0),
                MaxDropDownHeight = 420,
                MinHeight = 30,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            // The localized template and global style are applied before the items are added.
            LegacyUiLocalizationBridge.ApplyLocalizedItemTemplate(combo);
            MainWindow.ApplyGlobalReadableComboBoxStyle(combo);

            foreach (var item in items)
            {
                combo.Items.Add(item);
            }

            return combo;
        }

        private Button CreatePrimaryButton(string content)
        {
            // The primary style: semibold text on the accent background, 34 high, at least 110
            // wide.
            return new Button
            {
                Content = LegacyUiLocalizationBridge.Localize(content),
                Height = 34,
                MinWidth = 110,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 8, 0),
                Background = CreateBrushFromHex("#2563EB"),
                BorderBrush = CreateBrushFromHex("#1D4ED8"),
                BorderThickness = new Thickness(1),
                Foreground = Brushes.SlateGray,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
        }

        private Button CreateSecondaryButton(string content)
        {
            // The secondary style: the same size as the primary button, on a white background with
            // a grey border.
            return new Button
            {
                Content = LegacyUiLocalizationBridge.Localize(content),
                Height = 34,
                MinWidth = 110,
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 8, 0),
                Background = CreateBrushFromHex("#FFFFFF"),
                BorderBrush = CreateBrushFromHex("#CBD5E1"),
                BorderThickness = new Thickness(1),
                Foreground = CreateBrushFromHex("#334155"),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                MaxHeight = 10000,
            };
        }
    }
}
