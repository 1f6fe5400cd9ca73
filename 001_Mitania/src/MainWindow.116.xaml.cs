using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow : Window
{
private const double MillimetersPerInch = 25.4;

// The photo preparation recipe in force; the dialog edits a clone and stores it on OK.
private PhotoStudioSettings photoStudioSettings = PhotoStudioSettings.CreateDefault();

// Dialogs built in code take the main window's background and font.
private void StyleDialogWindow(Window dialog)
{
    dialog.Background = TryFindResource("WindowBackgroundBrush") as Brush ?? dialog.Background;
    dialog.FontFamily = FontFamily;
    dialog.ShowInTaskbar = false;
}

// The resource text for the key wins; the Italian text is the fallback.
private static void RegisterLocalizedUi(TextBlock element, string text, string key) => element.Text = Loc.T(key, text);

// Translates the string texts, contents and tooltips of an element and its logical children.
private static void LocalizeVisualTree(DependencyObject root)
{
    switch (root)
    {
        case TextBlock { Text: { Length: > 0 } text } block:
            block.Text = LegacyUiLocalizationBridge.Localize(text);
            break;
        case ContentControl { Content: string content } control:
            control.Content = LegacyUiLocalizationBridge.Localize(content);
            break;
    }

    if (root is FrameworkElement { ToolTip: string toolTip } element)
        element.ToolTip = LegacyUiLocalizationBridge.Localize(toolTip);
    foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        LocalizeVisualTree(child);
}

/// <summary>
/// Opens the modal photo preparation dialog. All edits go to a clone, so Cancel leaves
/// photoStudioSettings untouched. Only OK stores the settings and commits a prepared raster for the
/// chosen area.
/// </summary>
private void ShowPhotoStudio()
{
    // Every later step reads this.source, so the dialog cannot open without a raster.
    if (this.source == null)
    {
        System.Windows.MessageBox.Show(this, Loc.T("Apri prima un'immagine raster da stampare o incidere."), "Studio foto", MessageBoxButton.OK, MessageBoxImage.Information);
        return;
    }

    PhotoStudioRasterAdjustmentContext rasterContext =
        BuildPhotoStudioRasterAdjustmentContext("studioFoto");
    // The floors keep the size label and the later pixels-per-mm divisions away from zero or
    // negative sizes.
    double physicalWidth = Math.Max(0.1, rasterContext.WidthMm);
    double physicalHeight = Math.Max(0.1, rasterContext.HeightMm);
    // Converts pixels per mm into DPI. If the constant is 25.4, 11.811 px/mm shows as about 300
    // DPI. The 1 DPI floor keeps the label positive for a degenerate context.
    double sourceDpi = Math.Max(1.0, rasterContext.SourcePixelsPerMm * MillimetersPerInch);
    string modeLabels = string.Join(" · ", PhotoStudioRasterContext.Options.Select(option => Loc.T(option.Label)));
    PhotoStudioAnalysisContext analysisContext =
        PhotoStudioAnalysis.CreateContext(
            (int)rasterContext.SourcePixelWidth,
            (int)rasterContext.SourcePixelHeight,
            rasterContext.SourcePixelsPerMm,
            true);

    // The dialog previews and analyses this reference bitmap. The 100% view and the final crop use
    // the full source instead.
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

    Grid root = new Grid { Margin = new Thickness(14), RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = GridLength.Auto } } };
    TextBlock header = new TextBlock { Text = Loc.T("Studio foto · preparazione raster"), FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
    RegisterLocalizedUi(header, Loc.T("Studio foto · preparazione raster"), "Dynamic.001");
    TextBlock note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Text = Loc.T("Queste regole fotografiche correggono esposizione, contrasto e rumore senza cambiare la densità raster prevista. Esportazione, controllo, incisione o stampa mantengono dimensione fisica e DPI del raster salvato.") };
    RegisterLocalizedUi(note, Loc.T("Queste regole fotografiche correggono esposizione, contrasto e rumore senza cambiare la densità raster prevista. Esportazione, controllo, incisione o stampa mantengono dimensione fisica e DPI del raster salvato."), "Dynamic.002");
    TextBlock context = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10), Text = Loc.F("Dynamic.003", System.Runtime.CompilerServices.FormattableStringFactory.Create("Operazione: {0}. Immagine: {1} × {2} mm. Densità pensata: {3:0.#} DPI.", new object[]{modeLabels, physicalWidth, physicalHeight, sourceDpi})) };

    ComboBox profileCombo = new ComboBox { Width = 320, Height = 34, Style = (Style)FindResource("InputComboBox"), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, FontSize = 15, Margin = new Thickness(0, 0, 12, 0) };
    foreach (PhotoStudioProfile profile in BuiltInPhotoStudioProfiles)
    {
        ComboBoxItem item = new ComboBoxItem { Content = LegacyUiLocalizationBridge.Localize(profile.Name), Tag = profile.Name, FontSize = 15 };
        profileCombo.Items.Add(item);
    }

    profileCombo.SelectedItem = null;
    TextBlock profileLabel = new TextBlock { Text = Loc.T("Profilo standard:"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontSize = 15 };
    RegisterLocalizedUi(profileLabel, Loc.T("Profilo standard:"), "Dynamic.004");
    TextBlock profileHint = new TextBlock { Text = Loc.T("Scegli un punto di partenza, poi modifica le barre: l'anteprima si aggiorna."), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 15 };

    // Edits go to a copy, so closing without OK never changes the stored settings. They are copied
    // back only after the dialog returns true.
    PhotoStudioSettings working = photoStudioSettings.Clone();
    working.ProfileName = profileCombo.SelectedItem is ComboBoxItem ? working.ProfileName : "Personalizzato";
    PhotoStudioAnalysisUi analysisUi = new();
    BitmapSource fullSource = this.source;
    // This local shadows the field, so from here on "source" in the closures means the reference
    // bitmap, not this.source.
    BitmapSource source = photoStudioReferenceSource;
    PhotoStudioAnalysisSnapshot? latestAnalysis = null;
    // These locals are captured by the nested functions below and shared between preview runs.
    // They stay in use as long as the dialog is open.
    CancellationTokenSource? previewCts = null;
    int previewId = 0;
    bool applyingProfile = false;
    DispatcherTimer previewTimer = new DispatcherTimer();

    Grid controls = new Grid { Margin = new Thickness(0, 0, 10, 0) };
    controls.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    // There must be at least as many rows as r reaches after all controls and the analysis card
    // are placed. A Grid puts a child with an out-of-range row into the last row, where it
    // overlaps.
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
    // These resources are scoped to this button only, so the shared ModernButton style is not
    // changed for other buttons.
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

    CheckBox enabledCheck = Check(Loc.T("Preparazione fotografica attiva (modificabile o disattivabile in qualsiasi momento)"), working.Enabled); PlaceCheck(controls, enabledCheck, r++);
    CheckBox autoLevelsCheck = Check(Loc.T("Correzione automatica sicura · deduce la ricetta dall'analisi, senza maschere e senza sacrificare dettagli"), working.AutoLevels); PlaceCheck(controls, autoLevelsCheck, r++);
    // Slider returns a pair. Item1 is the label part and Item2 is the Slider whose Value is read
    // and written below.
    var exposure = Slider(Loc.T("Esposizione"), working.ExposureStops, -1.5, 1.5, 0.05, "F2", " Av"); PlaceControl(controls, exposure.Item1, exposure.Item2, r++);
    var brightness = Slider(Loc.T("Luminosità"), working.BrightnessPercent, -65, 65, 1, "F0", "%"); PlaceControl(controls, brightness.Item1, brightness.Item2, r++);
    var contrast = Slider(Loc.T("Contrasto globale"), working.ContrastPercent, -65, 65, 1, "F0", "%"); PlaceControl(controls, contrast.Item1, contrast.Item2, r++);
    var autoRefine = Slider(Loc.T("Intensità pre-analisi"), working.AutoRefineStrength, 0, 100, 1, "F0", "%"); PlaceControl(controls, autoRefine.Item1, autoRefine.Item2, r++);
    var autoRefineClip = Slider(Loc.T("Equalizzazione adattiva"), working.AutoRefineClipLimit, .5, 3.5, .05, "F2", ""); PlaceControl(controls, autoRefineClip.Item1, autoRefineClip.Item2, r++);
    var autoRefineTiles = Slider(Loc.T("Pre-analisi locale"), working.AutoRefineTiles, 2, 64, 1, "F0", ""); PlaceControl(controls, autoRefineTiles.Item1, autoRefineTiles.Item2, r++);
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
    // Nearest-neighbour scaling shows the raster pixels without smoothing, so the preview does not
    // soften the dots that will be burned.
    RenderOptions.SetBitmapScalingMode(originalImage, BitmapScalingMode.NearestNeighbor);
    TextBlock originalTitle = new TextBlock { Text = Loc.T("Originale"), FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
    RegisterLocalizedUi(originalTitle, Loc.T("Originale"), "Dynamic.005");
    StackPanel originalPanel = new StackPanel(); originalPanel.Children.Add(originalTitle); originalPanel.Children.Add(originalImage);
    // Reduced opacity marks a disabled or still-rendering result. The preview code restores it to
    // 1 when a render ends.
    Image processedImage = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Opacity = working.Enabled ? 1 : .55 };
    RenderOptions.SetBitmapScalingMode(processedImage, BitmapScalingMode.NearestNeighbor);
    TextBlock processedTitle = new TextBlock { Text = Loc.T("Versione preparata"), FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
    RegisterLocalizedUi(processedTitle, Loc.T("Versione preparata"), "Dynamic.006");
    StackPanel processedPanel = new StackPanel(); processedPanel.Children.Add(processedTitle); processedPanel.Children.Add(processedImage);
    Grid.SetColumn(originalPanel, 0); Grid.SetColumn(processedPanel, 1);
    compare.Children.Add(originalPanel); compare.Children.Add(processedPanel);

    DockPanel preview = new DockPanel();
    TextBlock processedMeta = new TextBlock { TextAlignment = System.Windows.TextAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(82, 82, 82)), FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
    DockPanel.SetDock(processedMeta, System.Windows.Controls.Dock.Bottom);
    preview.Children.Add(processedMeta);
    preview.Children.Add(compare);

    // Copies every control into working. Call it before any read of working so the last slider
    // moves are included.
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
            // White is kept at least one level above black. For example, input black 180 with the
            // slider at 100 stores input white 181. The slider itself is not moved.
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
        // Sets every control from s. The flag stops each assignment from scheduling its own
        // preview. WPF coerces a value outside a slider's Minimum and Maximum into that range, so
        // loaded values can be clipped here.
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
        // Restarting the timer folds a burst of changes into a single tick. While a profile is
        // being applied, scheduling is skipped.
        void ScheduleImmediatePreview()
        {
            if (applyingProfile) return;
            previewTimer.Stop();
            previewTimer.Start();
        }
    // Renders the preview and its laser analysis on a worker thread. Only the newest request may
    // update the UI.
    async Task UpdatePreviewNowAsync()
    {
        ReadSettingsFromControls();
        // The worker gets a copy, so edits made during the render cannot change it mid-run.
        PhotoStudioSettings snapshot = working.Clone();
        // Each request gets a new id, and the previous render is cancelled.
        int id = ++previewId;
        previewCts?.Cancel();
        previewCts?.Dispose();
        previewCts = new CancellationTokenSource();
        CancellationToken token = previewCts.Token;
        processedImage.Opacity = .55;
        try
        {
            var result = await Task.Run(() =>
            {
                BitmapSource preparedBitmap = ProcessPhotoStudioBitmap(source, snapshot, token);
                PhotoStudioAnalysisSnapshot analysis = AnalyzePhotoStudioForLaser(source, preparedBitmap, analysisContext, token);
                return (preparedBitmap, analysis);
            }, token);
            // A render that finishes after a newer request has started is dropped, even if it was
            // never cancelled. This keeps an older bitmap from replacing a newer one.
            if (token.IsCancellationRequested || id != previewId) return;

            BitmapSource processed = result.preparedBitmap;
            processedImage.Source = processed;
            processedMeta.Text = snapshot.Enabled
                ? $"{processed.PixelWidth} × {processed.PixelHeight}  ·  preparazione attiva"
                : $"{processed.PixelWidth} × {processed.PixelHeight}  ·  neutro";
            latestAnalysis = result.analysis;
            UpdatePhotoStudioAnalysisUi(analysisUi, latestAnalysis);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // Errors are shown only for the latest request, so a stale failure cannot overwrite a
            // newer status.
            if (id == previewId) processedMeta.Text = Loc.T("Anteprima non disponibile: ") + ex.Message;
        }
        finally { if (id == previewId) processedImage.Opacity = 1; }
    }
    // Stopping first makes the timer fire once per scheduled change, not repeatedly.
    async void PreviewTimer_Tick(object? _, EventArgs __)
    {
        previewTimer.Stop();
        await UpdatePreviewNowAsync();
    }
    void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ScheduleImmediatePreview();
    void Toggle_Changed(object sender, RoutedEventArgs e) => ScheduleImmediatePreview();
    void Box_Changed(object sender, RoutedEventArgs e) => ScheduleImmediatePreview();
    void Radio_Changed(object sender, RoutedEventArgs e) => ScheduleImmediatePreview();
    void RawRadio_Changed(object sender, RoutedEventArgs e) => ScheduleImmediatePreview();
    // A labelled slider: Item1 is the caption row with the live value, Item2 the slider itself.
    (Grid, Slider) Slider(string label, double value, double minimum, double maximum, double step, string format, string suffix)
    {
        var slider = new Slider { Minimum = minimum, Maximum = maximum, SmallChange = step, LargeChange = step * 10, TickFrequency = step, IsSnapToTickEnabled = true, Value = Math.Clamp(value, minimum, maximum) };
        var caption = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        caption.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        caption.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var valueText = new TextBlock { FontWeight = FontWeights.SemiBold };
        Grid.SetColumn(valueText, 1);
        caption.Children.Add(new TextBlock { Text = label });
        caption.Children.Add(valueText);
        var display = new SliderValueDisplay { display = valueText, slider = slider, format = format, suffix = suffix };
        display.UpdateDisplay();
        slider.ValueChanged += display.Slider_ValueChanged;
        slider.ValueChanged += Slider_ValueChanged;
        return (caption, slider);
    }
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
    // Replaces the whole recipe with one derived from the last analysis. Without an analysis it
    // does nothing.
    async void AutoPrepare_Click(object sender, RoutedEventArgs e)
    {
        if (latestAnalysis == null) return;
        // The analysis is captured now, so a preview that finishes during the optimisation cannot
        // change its input.
        PhotoStudioAnalysisSnapshot analysisAtClick = latestAnalysis;
        object oldContent = analysisUi.AutoPrepareButton.Content;
        // The button stays disabled until the finally block, which blocks a second concurrent run.
        analysisUi.AutoPrepareButton.IsEnabled = false;
        analysisUi.AutoPrepareButton.Content = Loc.T("Analizzo…");
        try
        {
            // Runs with no cancellation token, so closing the dialog does not stop it.
            working = await Task.Run(() => OptimizePhotoStudioAutomaticCorrection(source, analysisAtClick, analysisContext, CancellationToken.None));
            profileCombo.SelectedItem = null;
            profileHint.Text = Loc.T("Correzione automatica calibrata sul raster previsto: VF ha misurato la densità prodotta e ha riaperto i toni senza cambiare potenza, velocità o DPI.");
            // The controls are set from the new recipe and then a preview is scheduled, which
            // reads the (possibly coerced) slider values back.
            ApplySettingsToControls(working);
            ScheduleImmediatePreview();
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.012", System.Runtime.CompilerServices.FormattableStringFactory.Create("Correzione automatica non disponibile:\n{0}", new object[]{ex.Message})), "Studio foto", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            analysisUi.AutoPrepareButton.Content = oldContent;
            analysisUi.AutoPrepareButton.IsEnabled = true;
        }
    }
    // The 1:1 view works on the full-resolution source and a copy of the current settings, never
    // on the preview reference.
    void ZoomOne_Click(object sender, RoutedEventArgs e)
    {
        ReadSettingsFromControls();
        ShowPhotoStudioOneToOnePreview(fullSource, working.Clone(), analysisContext, dialog);
    }
    void UpdatePreview_Click(object sender, RoutedEventArgs e)
    {
        previewTimer.Stop();
        _ = UpdatePreviewNowAsync();
    }

    // Redraws the histogram at the new size from the last analysis. Before the first analysis
    // there is nothing to draw.
    void AnalysisUi_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (latestAnalysis == null)
            return;

        DrawPhotoStudioHistogram(
            analysisUi.Histogram,
            latestAnalysis.Original.Histogram,
            latestAnalysis.Prepared.Histogram);
    }
    void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (profileCombo.SelectedItem is not string selectedProfileName)
            return;

        PhotoStudioProfile? profile =
            BuiltInPhotoStudioProfiles.FirstOrDefault(p =>
                string.Equals(p.Name, selectedProfileName, StringComparison.OrdinalIgnoreCase));
        if (profile == null)
            return;

        // A profile replaces every setting, not just the ones it differs in.
        working = profile.Settings.Clone();
        working.ProfileName = profile.Name;
        profileHint.Text = profile.Hint;
        ApplySettingsToControls(working);
        ScheduleImmediatePreview();
    }
    void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Neutral means the default settings, applied to the controls and previewed like any other
        // recipe.
        working = PhotoStudioSettings.CreateDefault();
        profileCombo.SelectedItem = "Neutro";
        ApplySettingsToControls(working);
        ScheduleImmediatePreview();
    }

    void Load_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dlg = new OpenFileDialog { Title = Loc.T("Carica ricetta Studio foto"), Filter = "Ricetta foto Vectorforge (*.vfphoto)|*.vfphoto|JSON (*.json)|*.json|Tutti i file (*.*)|*.*" };
        if (dlg.ShowDialog(dialog) != true)
            return;

        try
        {
            string json = File.ReadAllText(dlg.FileName);
            // Malformed JSON throws and is reported below. A file holding only "null" deserialises
            // to null and is rejected by the check that follows.
            PhotoStudioSettings? loaded = JsonSerializer.Deserialize<PhotoStudioSettings>(json);
            if (loaded == null)
                throw new InvalidDataException("Il file non contiene una ricetta valida.");

            // The recipe is named after its file, so any name stored inside the file is ignored.
            loaded.ProfileName = Path.GetFileNameWithoutExtension(dlg.FileName);
            working = loaded;
            profileCombo.SelectedItem = null;
            profileHint.Text = Loc.T("Ricetta caricata da file. Puoi modificarla e salvarla di nuovo.");
            ApplySettingsToControls(working);
            ScheduleImmediatePreview();
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.013", System.Runtime.CompilerServices.FormattableStringFactory.Create("Impossibile caricare la ricetta:\n{0}", new object[]{ex.Message})), "Studio foto", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        // Controls are read first so the saved file matches what is on screen.
        ReadSettingsFromControls();
        SaveFileDialog dlg = new SaveFileDialog { Title = Loc.T("Salva ricetta Studio foto"), Filter = "Ricetta foto Vectorforge (*.vfphoto)|*.vfphoto|JSON (*.json)|*.json", DefaultExt = ".vfphoto", AddExtension = true, FileName = string.IsNullOrWhiteSpace(working.ProfileName) ? "Ricetta foto" : working.ProfileName };
        if (dlg.ShowDialog(dialog) != true)
            return;

        try
        {
            // Indented output keeps the recipe readable by hand. The file holds only the
            // PhotoStudioSettings members.
            JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(working, options));
            profileHint.Text = Loc.T("Ricetta salvata. Il file contiene solo parametri di preparazione fotografica, non velocità o potenza laser.");
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.014", System.Runtime.CompilerServices.FormattableStringFactory.Create("Impossibile salvare la ricetta:\n{0}", new object[]{ex.Message})), "Studio foto", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Controls are read before closing, so changes the preview timer has not yet handled are
        // still kept.
        ReadSettingsFromControls();
        working.ProfileName = profileCombo.SelectedItem?.ToString() ?? "Personalizzato";
        dialog.DialogResult = true;
        dialog.Close();
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        dialog.DialogResult = false;
        dialog.Close();
    }

    // Stops pending preview work once the dialog is gone. An automatic correction already running
    // is not cancelled here.
    dialog.Closed += (_, __) =>
    {
        previewTimer.Stop();
        previewCts?.Cancel();
        previewCts?.Dispose();
    };

    zoomOneButton.Click += ZoomOne_Click;
    autoLevelsCheck.Click += Box_Changed;

    Grid middle = new Grid { Margin = new Thickness(0, 10, 0, 0) };
    // The controls column has a fixed width, and the preview takes whatever space is left.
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
    Button okButton = Button(Loc.T("Applica all'area scelta"), true, 190); okButton.Width = 190;
    Grid.SetZIndex(okButton, 100);
    okButton.Click += Ok_Click;
    right.Children.Add(okButton);
    Button cancelButton = Button(Loc.T("Annulla"), false); cancelButton.Click += Cancel_Click; right.Children.Add(cancelButton);
    footer.Children.Add(right);

    Grid.SetRow(header, 0); Grid.SetRow(note, 1); Grid.SetRow(context, 2); Grid.SetRow(middle, 3); Grid.SetRow(footer, 4);
    root.Children.Add(header); root.Children.Add(note); root.Children.Add(context); root.Children.Add(middle); root.Children.Add(footer);
    dialog.Content = root;
    // Initial values are pushed before the Tick handler is attached. BeginInvoke queues the first
    // preview, so it runs only once ShowDialog starts pumping messages.
    ApplySettingsToControls(working);
    previewTimer.Tick += PreviewTimer_Tick;
    _ = Dispatcher.BeginInvoke(new Action(async () => await UpdatePreviewNowAsync()));

    if (dialog.ShowDialog() != true)
        return;

    // The stored settings are copied before the raster context is applied. Only working carries
    // that context into the crop and output steps.
    photoStudioSettings = working.Clone();
    // Applying the raster context changes working only, never the stored photoStudioSettings.
    working.ApplyRasterContext(rasterContext);
    // Delivery pixels per mm on each axis. For example, 1181 px over 100 mm gives 11.81 px/mm. The
    // 0.1 mm floor matches the one used for the physical size.
    double deliveryPpmX = rasterContext.DeliveryWidth / Math.Max(0.1, rasterContext.WidthMm);
    double deliveryPpmY = rasterContext.DeliveryHeight / Math.Max(0.1, rasterContext.HeightMm);

    ImagePanelCropResult crop;
    try
    {
        // The crop is centred on the full-resolution source. If it fails, a message is shown and
        // nothing is committed, but the settings stored above stay updated.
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
        LocalizedMessageBox.Show(this, Loc.F("Dynamic.015", System.Runtime.CompilerServices.FormattableStringFactory.Create("Impossibile creare il crop studio foto corretto dalle dimensioni sorgente:\n{0}", new object[]{ex.Message})), Loc.T("Studio foto"), MessageBoxButton.OK, MessageBoxImage.Error);
        return;
    }

    // The output bitmap is built from the crop with the context-applied settings, then committed
    // with the physical size and the crop used.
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
/// Keeps a value label in step with its slider.
/// </summary>
private sealed class SliderValueDisplay
{
    public TextBlock display;
    public Slider slider;
    public string format;
    public string suffix;

    internal void UpdateDisplay()
    {
        // Uses the current culture. For example, 0.35 with "F2" and " Av" shows as "0.35 Av" in
        // English and "0,35 Av" in Italian.
        display.Text = slider.Value.ToString(format, CultureInfo.CurrentCulture) + suffix;
    }

    internal void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateDisplay();
    }
}

/// <summary>
/// Renders the 100% view of the full source, as it will be sent out.
/// </summary>
private sealed class PhotoStudioOneToOnePreviewRender
{
    public PhotoStudioSettings settings;
    public BitmapSource fullSource;
    public PhotoStudioAnalysisContext context;
    public Image image;
    public TextBlock status;

    /// <summary>
    /// Runs to completion with no cancellation token. All exceptions are caught here, so this async
    /// void handler cannot raise any.
    /// </summary>
    internal async void Render(object sender, RoutedEventArgs e)
    {
        try
        {
            BitmapSource rendered = await Task.Run(() =>
            {
                // Photo corrections apply only when enabled. The result is then sized to the
                // physical width, height and output DPI.
                BitmapSource output = PrepareImagePanelBitmapForOutput(
                    settings.Enabled ? ProcessPhotoStudioBitmap(fullSource, settings, CancellationToken.None) : fullSource,
                    context.WidthMm,
                    context.HeightMm,
                    context.RasterSettings.OutputDpi);
                WorkspaceImageAdjustmentSettings rasterSettings = ClonePhotoStudioRasterSettings(context.RasterSettings);
                // The photo step is reset to defaults for the workspace pass, so the corrections
                // already applied above are not applied a second time.
                rasterSettings.PhotoStudio = PhotoStudioSettings.CreateDefault();
                return ProcessWorkspaceImageBitmap(output, rasterSettings, false, CancellationToken.None);
            });
            image.Source = rendered;
            status.Text = Loc.F("Dynamic.101", System.Runtime.CompilerServices.FormattableStringFactory.Create("100% · {0} × {1} px · {2:0.#} DPI · {3}. Usa le barre per ispezionare i punti reali.", new object[]{rendered.PixelWidth, rendered.PixelHeight, context.RasterSettings.OutputDpi, PhotoStudioRasterModeLabel(context.RasterSettings.Mode)}));
        }
        catch (Exception ex)
        {
            status.Text = Loc.T("Anteprima non disponibile: ") + ex.Message;
        }
    }
}

/// <summary>
/// State for the serial production fill dialog. Every input change re-reads all the boxes and
/// rebuilds the estimate.
/// </summary>
private sealed class ProductionFillDialogState
{
    public MainWindow owner;
    public TextBox areaXBox;
    public TextBox areaYBox;
    public TextBox areaWidthBox;
    public TextBox areaHeightBox;
    public TextBox marginBox;
    public TextBox gapXBox;
    public TextBox gapYBox;
    public ComboBox rotationModeCombo;
    public ComboBox packingModeCombo;
    public CheckBox useSelectionAsFirstSlotBox;
    public CheckBox createGuideFrameBox;
    public TextBlock estimateBlock;
    public double machineWidth;
    public double machineHeight;
    public Rect sourceBounds;
    public bool compactNestingSupported;
    public Rect? selectedAreaBounds;
    public Window dialog;
    public ProductionFillRequest result;

    /// <summary>
    /// Read, validate and plan run in that order. The first failure's message replaces the estimate
    /// text.
    /// </summary>
    internal void UpdateEstimate()
    {
        if (!owner.TryReadProductionFillRequest(
                areaXBox.Text,
                areaYBox.Text,
                areaWidthBox.Text,
                areaHeightBox.Text,
                marginBox.Text,
                gapXBox.Text,
                gapYBox.Text,
                GetSelectedProductionFillRotationMode(rotationModeCombo),
                GetSelectedProductionFillPackingMode(packingModeCombo),
                useSelectionAsFirstSlotBox.IsChecked == true,
                createGuideFrameBox.IsChecked == true,
                out ProductionFillRequest request,
                out string readError))
        {
            estimateBlock.Text = readError;
            return;
        }

        if (!TryValidateProductionFillRequest(request, machineWidth, machineHeight, out string validationError))
        {
            estimateBlock.Text = validationError;
            return;
        }

        if (!owner.TryBuildProductionFillPlan(request, sourceBounds, compactNestingSupported, out ProductionFillPlan plan, out string planError))
        {
            estimateBlock.Text = planError;
            return;
        }

        // This checks the estimated slots. Ok_Click checks the created cells instead.
        if (plan.EstimatedSlots <= 0)
        {
            estimateBlock.Text = Loc.T("Nessun pezzo entra in quest'area con margini e spaziatura attuali.");
            return;
        }

        // A capped plan creates fewer cells than it estimates. The note shows both counts.
        string capNote = plan.IsCapped
            ? $"\nLimite sicurezza: verranno creati {plan.Cells.Count} pezzi su {plan.EstimatedSlots} stimati. Il limite evita di appesantire eccessivamente il progetto."
            : string.Empty;
        // The columns and rows line is left out when either count is not positive.
        string layoutNote = plan.EstimatedRows <= 0 || plan.EstimatedColumns <= 0
            ? string.Empty
            : $"\nDisposizione: {plan.EstimatedColumns} colonne max × {plan.EstimatedRows} righe.";
        string optimizationNote = string.IsNullOrWhiteSpace(plan.OptimizationNote) ? string.Empty : "\n" + plan.OptimizationNote;
        string alternativesNote = string.IsNullOrWhiteSpace(plan.AlternativesSummary) ? string.Empty : "\nAlternative: " + plan.AlternativesSummary;
        estimateBlock.Text =
            Loc.F("Dynamic.047", System.Runtime.CompilerServices.FormattableStringFactory.Create("Pezzi che entrano nell'area: {0}\n", new object[]{plan.EstimatedSlots}))
            + "Layout migliore: " + plan.LayoutName + "\n"
            + $"Area occupata: {Fmt(plan.OccupiedBounds.Width)} × {Fmt(plan.OccupiedBounds.Height)} mm\n"
            + $"Uso area utile: {plan.FillPercent:0.#}%"
            + layoutNote
            + optimizationNote
            + alternativesNote
            + capNote;
    }

    internal void Input_TextChanged(object sender, TextChangedEventArgs e) => UpdateEstimate();
    internal void RotationMode_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateEstimate();
    internal void PackingMode_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateEstimate();
    internal void UseSelection_Checked(object sender, RoutedEventArgs e) => UpdateEstimate();
    internal void UseSelection_Unchecked(object sender, RoutedEventArgs e) => UpdateEstimate();
    internal void GuideFrame_Checked(object sender, RoutedEventArgs e) => UpdateEstimate();
    internal void GuideFrame_Unchecked(object sender, RoutedEventArgs e) => UpdateEstimate();

    internal void UseMachineArea_Click(object sender, RoutedEventArgs e)
    {
        areaXBox.Text = Loc.T("0");
        areaYBox.Text = Loc.T("0");
        areaWidthBox.Text = Fmt(machineWidth);
        areaHeightBox.Text = Fmt(machineHeight);
        UpdateEstimate();
    }

    /// <summary>
    /// A selected area is used as it is. Otherwise the source bounds are padded by 10 on every
    /// side, clamped at 0 and at the machine size.
    /// </summary>
    internal void UseSourceArea_Click(object sender, RoutedEventArgs e)
    {
        if (selectedAreaBounds.HasValue)
        {
            areaXBox.Text = Fmt(selectedAreaBounds.Value.Left);
            areaYBox.Text = Fmt(selectedAreaBounds.Value.Top);
            areaWidthBox.Text = Fmt(selectedAreaBounds.Value.Width);
            areaHeightBox.Text = Fmt(selectedAreaBounds.Value.Height);
        }
        else
        {
            // For example, source left 5 and right 60 on a machine 300 wide gives x 0 and width
            // min(300, 70) - 0 = 70.
            double padding = 10;
            areaXBox.Text = Fmt(Math.Max(0, sourceBounds.Left - padding));
            areaYBox.Text = Fmt(Math.Max(0, sourceBounds.Top - padding));
            areaWidthBox.Text = Fmt(Math.Min(machineWidth, sourceBounds.Right + padding) - Math.Max(0, sourceBounds.Left - padding));
            areaHeightBox.Text = Fmt(Math.Min(machineHeight, sourceBounds.Bottom + padding) - Math.Max(0, sourceBounds.Top - padding));
        }

        UpdateEstimate();
    }

    /// <summary>
    /// Repeats the estimate checks and also rejects a plan with no cells. This keeps an empty fill
    /// from closing the dialog.
    /// </summary>
    internal void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!owner.TryReadProductionFillRequest(
                areaXBox.Text,
                areaYBox.Text,
                areaWidthBox.Text,
                areaHeightBox.Text,
                marginBox.Text,
                gapXBox.Text,
                gapYBox.Text,
                GetSelectedProductionFillRotationMode(rotationModeCombo),
                GetSelectedProductionFillPackingMode(packingModeCombo),
                useSelectionAsFirstSlotBox.IsChecked == true,
                createGuideFrameBox.IsChecked == true,
                out ProductionFillRequest request,
                out string readError))
        {
            LocalizedMessageBox.Show(dialog, readError, "Produzione in serie", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TryValidateProductionFillRequest(request, machineWidth, machineHeight, out string validationError))
        {
            LocalizedMessageBox.Show(dialog, validationError, "Produzione in serie", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!owner.TryBuildProductionFillPlan(request, sourceBounds, compactNestingSupported, out ProductionFillPlan plan, out string planError) || plan.Cells.Count == 0)
        {
            LocalizedMessageBox.Show(dialog, string.IsNullOrWhiteSpace(planError) ? "Nessun pezzo entra nell'area scelta." : planError, "Produzione in serie", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The result is set before DialogResult, because setting DialogResult closes a dialog
        // opened with ShowDialog.
        result = request;
        dialog.DialogResult = true;
    }
}

/// <summary>
/// Holds the values captured for a recovery snapshot, so the write can run after the capture. The
/// epoch is passed through unchanged.
/// </summary>
private sealed class RecoverySnapshotWriter
{
    public MainWindow owner;
    public string sessionDirectory;
    public RecoveryEnvelope envelope;
    public long capturedEpoch;

    internal string Write()
    {
        return owner.WriteRecoverySnapshotCore(sessionDirectory, envelope, capturedEpoch);
    }
}

}
