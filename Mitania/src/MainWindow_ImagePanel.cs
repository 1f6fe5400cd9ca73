/*
 * Builds and runs the modal image panel that turns one workspace image item into raster settings.
 * It loads the source picture, works out the item's power range from its stored settings version
 * and its raster layer, and lays out an original and a processed preview side by side with layer
 * and image controls. Every control and value then goes into an ImagePanelDialogContext, which
 * holds the dialog's state and every handler attached here. The opening method fills the preset
 * combo, sets the first control state, applies the preview transform and schedules the first
 * render, and only then calls ShowDialog. The static helpers build the dark-themed controls,
 * compute the shared zoom-and-pan matrix and its inverse, read user presets from JSON files and
 * copy a preset into settings.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using GerberPoint = System.Windows.Point;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfSlider = System.Windows.Controls.Slider;

namespace Mitania
{
    public partial class MainWindow
    {
        // The list entry that stands for the item's own stored settings rather than a saved preset.
        private const string CurrentImagePanelPresetName = "Impostazioni correnti";

        /// <summary>
        /// One entry of the preset combo: the shown label, the preset name it selects, and whether
        /// it is a user preset stored on disk rather than a built-in one.
        /// </summary>
        private sealed record ImagePanelPresetItem(string Label, string Value, bool IsUser)
        {
            /// <summary>
            /// A ComboBox shows a non-string item through ToString, so overriding it makes the list
            /// show the label instead of the record's generated text.
            /// </summary>
            public override string ToString() => Label;
        }

        /// <summary>
        /// Opens the panel for one image item, or shows a warning and returns when no readable
        /// source exists. Power values are settled from the stored settings version and the layer
        /// before any control is built. The method returns only after the modal dialog has closed.
        /// </summary>
        private void ShowWorkspaceImageAdjustmentDialog(WorkspaceItem imageItem)
        {
            // The original import path is used when it is set and exists on disk; otherwise
            // ImagePath is used, and a null ImagePath becomes an empty string so the check below
            // rejects it.
            var sourcePath =
                !string.IsNullOrWhiteSpace(imageItem.OriginalImagePath) &&
                File.Exists(imageItem.OriginalImagePath)
                    ? imageItem.OriginalImagePath
                    : imageItem.ImagePath ?? string.Empty;
            // This also catches a fallback ImagePath that no longer exists, so a stale path never
            // reaches the decoder.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                Mitania.Localization.LocalizedMessageBox.Show(this,
                    "Il file originale dell'immagine non è disponibile.",
                    "Pannello immagine", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // These stay at zero until the decoder reads the real size; on any failure the method
            // returns before they are used.
            var sourcePixelWidth = 0;
            var sourcePixelHeight = 0;
            BitmapSource previewSource;
            BitmapSource processingSource;
            try
            {
                // The same file is loaded twice, once with 900 for the on-screen preview and once
                // with RasterEngraveMaxProcessingSide for processing, so display and processing
                // work from separate bitmaps.
                previewSource = LoadImportBitmapSource(sourcePath, 900);
                processingSource = LoadImportBitmapSource(
                    sourcePath, RasterEngraveMaxProcessingSide);
                // DelayCreation with no caching is enough to read the pixel size shown in both
                // preview tooltips.
                var decoder = BitmapFrame.Create(
                    new Uri(sourcePath, UriKind.Absolute),
                    BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None);
                sourcePixelWidth = decoder.PixelWidth;
                sourcePixelHeight = decoder.PixelHeight;
            }
            catch (Exception ex)
            {
                // Any load or decode error ends here, and the dialog never opens.
                Mitania.Localization.LocalizedMessageBox.Show(this,
                    Loc.F("Dynamic.006", $"Impossibile leggere l'immagine:\n{ex.Message}"),
                    "Pannello immagine", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Everything from here to the window creation adjusts these settings before the
            // controls are filled from them.
            var initialSettings = CreateWorkspaceImageAdjustmentSettingsFromItem(imageItem);
            // The layer whose power fields feed the minimum and maximum power boxes below.
            var imageRasterLayer = GetSafeRasterOutputLayer(
                GetEffectiveLayerForItem(imageItem));
            // A stored Direct mode has no entry of its own in the mode list. It is always shown as
            // Grayscale. When the DirectImage feature is available, the layer is switched to
            // direct mode and the item's raster mode is set to the grayscale label.
            if (initialSettings.Mode == WorkspaceImageAdjustmentMode.Direct)
            {
                if (IsProFeatureAvailable(Mitania.Licensing.ProductFeature.DirectImage))
                {
                    imageRasterLayer.ImageDirectMode = true;
                    imageItem.RasterMode = "Scala grigi (potenza variabile)";
                }
                initialSettings.Mode = WorkspaceImageAdjustmentMode.Grayscale;
            }
            // True only when the feature is available and the layer is in direct mode; it later
            // disables the raster button.
            var directImageEnabled = IsProFeatureAvailable(Mitania.Licensing.ProductFeature.DirectImage) &&
                imageRasterLayer.ImageDirectMode;
            // An image layer supplies its own maximum power and other layers their general power.
            // Both are held to 0–100, so the scaling below never goes beyond full power.
            var currentLayerPowerPercent = imageRasterLayer.IsImageLayer
                ? Math.Clamp(imageRasterLayer.ImageMaxPowerPercent, 0.0, 100.0)
                : Math.Clamp(imageRasterLayer.PowerPercent, 0.0, 100.0);
            // Version 5 stored the powers as shares of the layer power. With the layer at 80 % and
            // stored values 10 and 50, the boxes become 80 × 10 / 100 = 8 and 80 × 50 / 100 = 40.
            if (initialSettings.Mode == WorkspaceImageAdjustmentMode.Grayscale &&
                imageItem.RasterSettingsVersion >= 5 &&
                imageItem.RasterSettingsVersion < 6)
            {
                initialSettings.MinPowerPercent = currentLayerPowerPercent *
                    Math.Clamp(initialSettings.MinPowerPercent, 0.0, 100.0) / 100.0;
                initialSettings.MaxPowerPercent = currentLayerPowerPercent *
                    Math.Clamp(initialSettings.MaxPowerPercent, 0.0, 100.0) / 100.0;
            }
            else if (initialSettings.Mode == WorkspaceImageAdjustmentMode.Grayscale &&
                imageItem.RasterSettingsVersion > 0 &&
                imageItem.RasterSettingsVersion < 5)
            {
                // Versions 1 to 4 are given the full span from 0 up to the layer power; with the
                // layer at 80 % that is 0 to 80.
                initialSettings.MinPowerPercent = 0.0;
                initialSettings.MaxPowerPercent = currentLayerPowerPercent;
            }
            // On an image layer, the layer's own minimum and maximum override whatever the version
            // handling produced.
            if (imageRasterLayer.IsImageLayer)
            {
                initialSettings.MaxPowerPercent = Math.Clamp(
                    imageRasterLayer.ImageMaxPowerPercent, 0.0, 100.0);
                // The minimum is capped at the maximum, so a layer holding 60 and 40 opens with
                // both boxes at 40.
                initialSettings.MinPowerPercent = Math.Min(
                    Math.Clamp(imageRasterLayer.ImageMinPowerPercent, 0.0, 100.0),
                    initialSettings.MaxPowerPercent);
            }
            // The panel works on a Clone of the item's photo studio settings, or of a default when
            // the item has none.
            var photoStudioSettings = (initialSettings.PhotoStudio ??
                PhotoStudioSettings.CreateDefault()).Clone();
            // Version 0 means the item has never been adjusted. In that case the first built-in
            // preset supplies every setting, and the photo studio settings are taken again from
            // the result.
            var hasStoredSettings = imageItem.RasterSettingsVersion > 0;
            if (!hasStoredSettings)
            {
                ApplyImagePanelPresetToSettings(BuiltInImagePanelPresets[0], initialSettings);
                photoStudioSettings = (initialSettings.PhotoStudio ??
                    PhotoStudioSettings.CreateDefault()).Clone();
            }

            // The window is owned by the main window and centred on it; ShowDialog at the end of
            // the method makes it modal.
            var dialog = new Window
            {
                Title = Loc.T("Pannello immagine"),
                Owner = this,
                Width = 1040,
                Height = 760.0,
                MinWidth = 900.0,
                MinHeight = 650,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                Background = new SolidColorBrush(
                    Color.FromRgb(31, 31, 31)),
                Foreground = WpfBrushes.White
            };
            ResponsiveWindowSizing.Attach(dialog, 760.0, 560, 10);
            // Brushes shared by the controls below: page background, control fill, borders, muted
            // text and divider lines.
            var backgroundBrush = new SolidColorBrush(
                Color.FromRgb(31, 31, 31));
            var panelBrush = new SolidColorBrush(
                Color.FromRgb(67, 67, 67));
            var borderBrush = new SolidColorBrush(
                Color.FromRgb(82, 82, 82));
            var mutedBrush = new SolidColorBrush(
                Color.FromRgb(190, 190, 190));
            var splitBrush = new SolidColorBrush(
                Color.FromRgb(103, 103, 103));

            // The previews take all free height; the action bar, the option groups and the footer
            // each size to their content.
            var root = new Grid { Background = backgroundBrush };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialog.Content = root;

            // Two equal star columns hold the images, with a one-pixel column between them for the
            // divider.
            var previewGrid = new Grid
            {
                Margin = new Thickness(10, 10, 10, 2),
                MinHeight = 330
            };
            previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(previewGrid, 0);
            root.Children.Add(previewGrid);

            // The original side shows the preview bitmap at once; both sides show the full source
            // size in their tooltips.
            var originalPreview = CreateImagePanelPreview(
                "Originale", previewSource, sourcePixelWidth, sourcePixelHeight, borderBrush, mutedBrush);
            Grid.SetColumn(originalPreview.Item1, 0);
            previewGrid.Children.Add(originalPreview.Item1);

            // Despite its name, this border is only the one-pixel divider line between the two
            // images.
            var preview = new Border
            {
                Background = splitBrush,
                Margin = new Thickness(10, 0, 10, 0)
            };
            Grid.SetColumn(preview, 1);
            previewGrid.Children.Add(preview);

            // The processed side starts with no image; the scheduled preview render is what fills
            // it.
            var processedPreview = CreateImagePanelPreview(
                "Elaborata", null, sourcePixelWidth, sourcePixelHeight, borderBrush, mutedBrush);
            Grid.SetColumn(processedPreview.Item1, 2);
            previewGrid.Children.Add(processedPreview.Item1);

            // Reset sits on the left and the preset controls on the right, with a star column
            // pushing them apart.
            var actions = new Grid
            {
                Margin = new Thickness(10, 3, 10, 4)
            };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(actions, 1);
            root.Children.Add(actions);

            var resetButton = CreateImagePanelCompactButton("Ripristina tutto", 112);
            Grid.SetColumn(resetButton, 0);
            actions.Children.Add(resetButton);

            var presetRow = new StackPanel
            {
                Orientation = WpfOrientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(presetRow, 2);
            actions.Children.Add(presetRow);
            presetRow.Children.Add(new TextBlock
            {
                Text = Loc.T("Impostazioni predefinite"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                Foreground = WpfBrushes.White
            });
            // The combo starts empty; RefreshImagePanelPresetCombo fills it once the context
            // holding the user presets exists.
            var presetCombo = new ComboBox
            {
                Width = 260.0,
                Height = 27,
                Background = panelBrush,
                Foreground = WpfBrushes.White,
                BorderBrush = borderBrush,
                Margin = new Thickness(0, 0, 4, 0)
            };
            ApplyImagePanelComboBoxTheme(presetCombo);
            presetRow.Children.Add(presetCombo);
            // The four square buttons save, delete, import and export presets; their Click
            // handlers are attached further down.
            var savePresetButton = CreateImagePanelSquareButton(
                "＋", "Salva le impostazioni correnti come preset");
            var deletePresetButton = CreateImagePanelSquareButton(
                "−", "Elimina il preset selezionato");
            var importPresetButton = CreateImagePanelSquareButton(
                "↓", "Importa preset immagine");
            var exportPresetButton = CreateImagePanelSquareButton(
                "↑", "Esporta il preset selezionato");
            presetRow.Children.Add(savePresetButton);
            presetRow.Children.Add(deletePresetButton);
            presetRow.Children.Add(importPresetButton);
            presetRow.Children.Add(exportPresetButton);

            // The display inversion box sits in the preset row, apart from the Negative box in the
            // layer group.
            var invertDisplayCheckBox = new WpfCheckBox
            {
                Content = Loc.T("Inverti display"),
                Foreground = WpfBrushes.White,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            presetRow.Children.Add(invertDisplayCheckBox);

            // Layer settings go on the left and image settings on the right, with the right group
            // taking a slightly wider share (1.2 against 1.05). The 18-pixel middle column holds a
            // divider.
            var optionsGrid = new Grid
            {
                Margin = new Thickness(10, 4, 10, 0)
            };
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18.0) });
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            Grid.SetRow(optionsGrid, 2);
            root.Children.Add(optionsGrid);

            var layerGroup = CreateImagePanelGroupBox("Impostazioni livello");
            Grid.SetColumn(layerGroup, 0);
            optionsGrid.Children.Add(layerGroup);

            // Four columns (label, input, second label, second input) and seven rows: mode and
            // Negative, cells and line interval, angle and DPI, threshold, minimum power, maximum
            // power, and the scan expander.
            var layerFields = new Grid
            {
                Margin = new Thickness(8, 5, 8, 7)
            };
            layerFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            layerFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layerFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
            layerFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            for (int gridRow = 0; gridRow < 7; gridRow++)
            {
                layerFields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            layerGroup.Content = layerFields;

            // The item's mode is selected by matching these texts, so their spelling has to match
            // the mode names exactly.
            var modeCombo = CreateImagePanelComboBox(
                new[] { "Soglia", "Ordinato", "Atkinson", "Dithering",
                    "Stucki", "Jarvis", "Retino stampa", "Mezzetinte", "Schizzo",
                    "Scala grigi" });
            ApplyImagePanelComboBoxTheme(modeCombo);
            AddImagePanelField(layerFields, 0, "Modalità immagine", modeCombo, 0, 1);
            // Negative shares the mode row and spans its two right-hand columns.
            var negativeCheckBox = new WpfCheckBox
            {
                Content = Loc.T("Negativo"),
                IsChecked = initialSettings.Negative,
                Foreground = WpfBrushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 3)
            };
            var negativePanel = new StackPanel
            {
                Orientation = WpfOrientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            negativePanel.Children.Add(negativeCheckBox);
            Grid.SetRow(negativePanel, 0);
            Grid.SetColumn(negativePanel, 2);
            Grid.SetColumnSpan(negativePanel, 2);
            layerFields.Children.Add(negativePanel);

            // The numbers are formatted in the current culture, so under a comma-decimal locale
            // 10.0 shows as 10,0.
            var cellsBox = CreateImagePanelTextBox(
                initialSettings.CellsPerInch.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture));
            AddImagePanelField(layerFields, 1, "Celle per pollice", cellsBox, 0, 1);
            // A missing or zero DPI falls back to 318 and is clamped to 10–1000. Taking
            // MillimetersPerInch as 25.4, 318 DPI shows as an interval of 0.080 mm.
            var outputDpi = Math.Clamp(
                initialSettings.OutputDpi <= 0 ? 318.0 : initialSettings.OutputDpi, 10.0, 1000.0);
            // The interval is MillimetersPerInch divided by the DPI. At 25.4, 254 DPI gives 0.100
            // mm, and the 10–1000 clamp keeps the box between 2.540 and 0.025 mm.
            var intervalBox = CreateImagePanelTextBox(
                (MillimetersPerInch / outputDpi).ToString(
                    "0.000", System.Globalization.CultureInfo.CurrentCulture));
            AddImagePanelField(layerFields, 1, "Intervallo linea (mm)", intervalBox, 2, 3);
            var angleBox = CreateImagePanelTextBox(
                initialSettings.DitherAngleDegrees.ToString(
                    "0.0", System.Globalization.CultureInfo.CurrentCulture));
            AddImagePanelField(layerFields, 2, "Angolo mezzetoni", angleBox, 0, 1);
            // The DPI box shows the same clamped value the interval was computed from, so the two
            // boxes start in agreement.
            var dpiBox = CreateImagePanelTextBox(
                outputDpi.ToString("0.0",
                    System.Globalization.CultureInfo.CurrentCulture));
            AddImagePanelField(layerFields, 2, "DPI", dpiBox, 2, 3);

            // Unlike the other boxes, the threshold is written without a fixed format.
            var thresholdBox = CreateImagePanelTextBox(
                initialSettings.Threshold.ToString(System.Globalization.CultureInfo.CurrentCulture));
            // The returned field holds both the label and the box. It is stored in the context, so
            // the whole row can be shown or hidden as a unit.
            var thresholdRow = AddImagePanelField(layerFields, 3, "Soglia", thresholdBox, 0, 1);

            var minPowerBox = CreateImagePanelTextBox(
                initialSettings.MinPowerPercent.ToString(
                    "0.0", System.Globalization.CultureInfo.CurrentCulture));
            minPowerBox.ToolTip = Loc.T("Potenza minima reale della macchina usata in Scala grigi. Esempio: 5 significa 5% della potenza massima macchina.");
            var minPowerRow = AddImagePanelField(layerFields, 4, "Potenza minima (%)", minPowerBox, 0, 1);
            var maxPowerBox = CreateImagePanelTextBox(
                initialSettings.MaxPowerPercent.ToString(
                    "0.0", System.Globalization.CultureInfo.CurrentCulture));
            maxPowerBox.ToolTip = Loc.T("Potenza massima reale usata dai toni più scuri. Questo valore viene sincronizzato con la potenza del layer raster.");
            var maxPowerRow = AddImagePanelField(layerFields, 5, "Potenza massima (%)", maxPowerBox, 0, 1);

            // The scan options start collapsed and span all four columns of the last row.
            var scanExpander = new Expander
            {
                Header = Loc.T("Scansione"),
                Foreground = WpfBrushes.White,
                IsExpanded = false,
                Margin = new Thickness(0, 4, 0, 0)
            };
            Grid.SetRow(scanExpander, 6);
            Grid.SetColumnSpan(scanExpander, 4);
            layerFields.Children.Add(scanExpander);
            var scanPanel = new StackPanel { Margin = new Thickness(10, 4, 4, 4) };
            scanExpander.Content = scanPanel;
            var scanGrid = new Grid();
            scanGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(115) });
            scanGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            scanGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            scanPanel.Children.Add(scanGrid);

            var directionCombo = CreateImagePanelComboBox(
                new[] { "Orizzontale", "Verticale" });
            ApplyImagePanelComboBoxTheme(directionCombo);
            // Only "Verticale", compared without regard to case, selects the second entry; any
            // other value, null included, gives horizontal.
            directionCombo.SelectedIndex = string.Equals(
                imageItem.RasterDirection, "Verticale",
                StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            AddImagePanelField(scanGrid, 0, "Direzione scansione", directionCombo, 0, 1);
            scanPanel.Children.Add(new TextBlock
            {
                Text = Loc.T("Velocità, passate, overscan e offset scansione si regolano nel layer. ") +
                     "In Scala grigi Min/Max sono potenze reali della macchina; Max viene sincronizzata con la potenza del layer raster.",
                Foreground = mutedBrush,
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 5, 4, 0)
            });

            // A one-pixel divider centred in the 18-pixel gap between the two groups.
            var splitter = new Border
            {
                Background = splitBrush,
                Width = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 2)
            };
            Grid.SetColumn(splitter, 1);
            optionsGrid.Children.Add(splitter);

            var imageGroup = CreateImagePanelGroupBox("Impostazioni immagine");
            Grid.SetColumn(imageGroup, 2);
            optionsGrid.Children.Add(imageGroup);
            var imagePanel = new StackPanel
            {
                Margin = new Thickness(8, 4, 8, 5)
            };
            imageGroup.Content = imagePanel;

            // The status text takes the free width and is trimmed with an ellipsis; the button
            // sizes to its content.
            var photoStudioRow = new Grid
            {
                Margin = new Thickness(2, 0, 2, 7)
            };
            photoStudioRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            photoStudioRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            // When enabled, the status shows the profile name in light blue; otherwise it shows
            // the inactive text in the muted colour.
            var photoStudioState = new TextBlock
            {
                Text = photoStudioSettings.Enabled
                    ? Loc.F("PhotoStudio.Active", $"Studio foto: {photoStudioSettings.ProfileName}")
                    : Loc.K("PhotoStudio.Inactive"),
                Foreground = photoStudioSettings.Enabled
                    ? new SolidColorBrush(Color.FromRgb(126, 211, 255))
                    : mutedBrush,
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var photoStudioButton = CreateImagePanelCompactButton(
                "Studio foto...", 112);
            Grid.SetColumn(photoStudioState, 0);
            Grid.SetColumn(photoStudioButton, 1);
            photoStudioRow.Children.Add(photoStudioState);
            photoStudioRow.Children.Add(photoStudioButton);
            // The row is added only when the PhotoStudio feature is available. The button still
            // gets its Click handler below but is not in the window.
            if (IsProFeatureAvailable(Mitania.Licensing.ProductFeature.PhotoStudio))
            {
                imagePanel.Children.Add(photoStudioRow);
            }

            // Contrast and enhance amount are factors shown as percentages, so a contrast of 1.2
            // opens at 20 and an amount of 1.5 at 150. Gamma keeps its factor with three decimals,
            // and any value outside a slider's range opens clamped to it.
            var contrastRow = CreateImagePanelSliderRow(
                "Contrasto", -100, 100, (initialSettings.Contrast - 1.0) * 100.0, "0");
            var brightnessRow = CreateImagePanelSliderRow(
                "Luminosità", -100, 100, initialSettings.Brightness, "0");
            var gammaRow = CreateImagePanelSliderRow(
                "Gamma", 0.1, 3.0, initialSettings.Gamma, "0.000");
            var enhanceRadiusRow = CreateImagePanelSliderRow(
                "Ottimizza raggio", 0.0, 20.0,
                initialSettings.EnhanceRadius, "0");
            var enhanceAmountRow = CreateImagePanelSliderRow(
                "Ottimizza quantità", 0.0, 500.0,
                initialSettings.EnhanceAmount * 100.0, "0");
            imagePanel.Children.Add(contrastRow.Item1);
            imagePanel.Children.Add(brightnessRow.Item1);
            imagePanel.Children.Add(gammaRow.Item1);
            imagePanel.Children.Add(enhanceRadiusRow.Item1);
            imagePanel.Children.Add(enhanceAmountRow.Item1);
            // This hint describes the shared wheel zoom and drag that the viewport handlers below
            // provide.
            var imageHint = new TextBlock
            {
                Text = Loc.T("Rotella: zoom sincronizzato · trascina: sposta entrambe le anteprime"),
                Foreground = mutedBrush,
                FontSize = 10.5,
                Margin = new Thickness(4, 3, 0, 0)
            };
            imagePanel.Children.Add(imageHint);

            var footer = new Grid
            {
                Margin = new Thickness(10, 7, 10, 10)
            };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetRow(footer, 3);
            root.Children.Add(footer);

            var footerLeft = new StackPanel { Orientation = WpfOrientation.Horizontal };
            Grid.SetColumn(footerLeft, 0);
            footer.Children.Add(footerLeft);
            // The tracing button is created either way but is only shown when the ImageTracing
            // feature is available.
            var tracingButton = CreateImagePanelCompactButton(
                "Tracciamento", 115);
            if (IsProFeatureAvailable(Mitania.Licensing.ProductFeature.ImageTracing))
            {
                footerLeft.Children.Add(tracingButton);
            }

            var footerRight = new StackPanel
            {
                Orientation = WpfOrientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(footerRight, 2);
            footer.Children.Add(footerRight);
            // IsDefault lets Enter press this button anywhere in the dialog.
            var okButton = CreateImagePanelActionButton("Crea raster", 115, true);
            okButton.IsDefault = true;
            // When direct image is active the raster already exists, so the button is disabled and
            // its tooltip gives the reason.
            if (directImageEnabled)
            {
                okButton.IsEnabled = false;
                okButton.ToolTip = Loc.T("Il raster è già pronto: Immagine diretta è attiva nel layer Immagine.");
            }
            // IsCancel lets Escape press this button.
            var cancelButton = CreateImagePanelActionButton("Annulla", 90, false);
            cancelButton.IsCancel = true;
            cancelButton.Margin = new Thickness(8, 0, 0, 0);
            footerRight.Children.Add(okButton);
            footerRight.Children.Add(cancelButton);

            // The dialog's state and its handlers live in ImagePanelDialogContext.
            var state = new ImagePanelDialogContext
            {
                owner = this,
                dialog = dialog,
                imageItem = imageItem,
                sourcePath = sourcePath,
                sourcePixelWidth = sourcePixelWidth,
                sourcePixelHeight = sourcePixelHeight,
                previewSource = previewSource,
                processingSource = processingSource,
                initialSettings = initialSettings,
                imageRasterLayer = imageRasterLayer,
                directImageEnabled = directImageEnabled,
                currentLayerPowerPercent = currentLayerPowerPercent,
                photoStudioSettings = photoStudioSettings,
                hasStoredSettings = hasStoredSettings,
                // Saved version 6 settings and a saved Grayscale keep their power boxes on the
                // first pick of Grayscale.
                grayscalePowerInitialized = imageItem.RasterSettingsVersion >= 6 ||
                    initialSettings.Mode == WorkspaceImageAdjustmentMode.Grayscale,
                mutedBrush = mutedBrush,
                originalPreview = originalPreview,
                processedPreview = processedPreview,
                previewScale = 1.0,
                presetCombo = presetCombo,
                userPresets = LoadUserImagePanelPresets(),
                modeCombo = modeCombo,
                dpiBox = dpiBox,
                intervalBox = intervalBox,
                directionCombo = directionCombo,
                cellsBox = cellsBox,
                angleBox = angleBox,
                negativeCheckBox = negativeCheckBox,
                invertDisplayCheckBox = invertDisplayCheckBox,
                photoStudioButton = photoStudioButton,
                photoStudioState = photoStudioState,
                contrastRow = contrastRow,
                brightnessRow = brightnessRow,
                gammaRow = gammaRow,
                enhanceRadiusRow = enhanceRadiusRow,
                enhanceAmountRow = enhanceAmountRow,
                imageHint = imageHint,
                layerFields = layerFields,
                thresholdRow = thresholdRow,
                minPowerRow = minPowerRow,
                maxPowerRow = maxPowerRow,
                thresholdBox = thresholdBox,
                minPowerBox = minPowerBox,
                maxPowerBox = maxPowerBox,
                // Restarted on every change, so a burst of edits renders the preview once.
                previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) }
            };
            // Each tick renders the preview once; the timer's 180 ms interval is the quiet period
            // after the last change.
            state.previewTimer.Tick += state.OnPreviewRenderTimerTick;

            // Both viewports get the same wheel and drag handlers, so zooming or dragging either
            // one changes the context's single scale and pan for both images.
            foreach (var previewBorder in new[] { originalPreview.Item2, processedPreview.Item2 })
            {
                previewBorder.MouseWheel += state.Preview_MouseWheel;
                previewBorder.MouseLeftButtonDown += state.Preview_MouseDown;
                previewBorder.MouseMove += state.OnImagePanelPreviewMouseMove;
                previewBorder.MouseLeftButtonUp += state.OnImagePanelPreviewMouseUp;
            }

            // Each slider keeps its value box in step and schedules the preview.
            foreach (var row in new[] { contrastRow, brightnessRow, gammaRow, enhanceRadiusRow, enhanceAmountRow })
            {
                // Each row gets its own handler object tied to that row and the context. These
                // handlers run alongside the ones CreateImagePanelSliderRow already attached to
                // the same slider and box.
                var sliderRow = new AdjustmentSliderRow { row = row, state = state };
                row.Item2.ValueChanged += sliderRow.Slider_ValueChanged;
                row.Item3.LostFocus += sliderRow.TextBox_LostFocus;
                row.Item3.KeyDown += sliderRow.TextBox_KeyDown;
            }

            // The image's own mode is shown before its handler is attached.
            state.SelectImagePanelMode(GetImageAdjustmentModeName(initialSettings.Mode));
            // Changing the mode goes through a separate handler from the plain preview parameters
            // below.
            modeCombo.SelectionChanged += state.OnImagePanelQuickOptionChanged;
            directionCombo.SelectionChanged += state.OnImagePanelPreviewParameterChanged;
            negativeCheckBox.Checked += state.OnImagePanelPreviewOptionChanged1;
            negativeCheckBox.Unchecked += state.OnImagePanelPreviewOptionChanged2;
            invertDisplayCheckBox.Checked += state.OnImagePanelPreviewOptionChanged3;
            invertDisplayCheckBox.Unchecked += state.OnImagePanelPreviewParameterChanged;
            // Cells per inch, angle and threshold each re-render the preview when their text
            // changes.
            cellsBox.TextChanged += state.OnImagePanelPreviewParameterChanged;
            angleBox.TextChanged += state.OnImagePanelPreviewParameterChanged1;
            thresholdBox.TextChanged += state.OnImagePanelPreviewParameterChanged2;
            // A DPI change rewrites the dot spacing, and a spacing change rewrites the DPI.
            dpiBox.TextChanged += state.OnImagePanelResolutionChanged;
            intervalBox.TextChanged += state.OnImagePanelDpiChanged;
            // The remaining buttons all act through the same context, so presets, reset, tracing
            // and raster creation all see the same current control values.
            photoStudioButton.Click += state.OnImagePanelPhotoStudioClick;
            presetCombo.SelectionChanged += state.OnImagePanelPresetSelected;
            savePresetButton.Click += state.OnImagePanelPresetSave;
            deletePresetButton.Click += state.DeletePresetButton_Click;
            importPresetButton.Click += state.ImportPresetButton_Click;
            exportPresetButton.Click += state.ExportPresetButton_Click;
            resetButton.Click += state.ResetButton_Click;
            tracingButton.Click += state.TraceButton_Click;
            okButton.Click += state.RasterButton_Click;
            cancelButton.Click += state.CancelButton_Click;
            // Dialog_Closed runs however the window closes, whether by a button, Escape or the
            // title bar.
            dialog.Closed += state.Dialog_Closed;

            // With stored settings the combo opens on the entry for the item's own settings,
            // otherwise on "Base". The literal here matches CurrentImagePanelPresetName.
            state.RefreshImagePanelPresetCombo(hasStoredSettings ? "Impostazioni correnti" : "Base");
            // Everything is wired before these calls run, so the initial control state, the
            // transform and the first scheduled render all see the complete context.
            state.OnImagePanelControlsChanged();
            state.ApplyPreviewTransform();
            state.ScheduleImagePanelPreview();
            // ShowDialog blocks here until the window closes.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Reads the user presets that SaveUserImagePanelPresets writes, one file each.
        /// </summary>
        private static List<ImagePanelPreset> LoadUserImagePanelPresets()
        {
            // Each preset is a separate file in a folder under the user's local application data.
            // If the folder does not exist, the list is empty.
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vectorforge", "ImagePanelPresets");
            var presets = new List<ImagePanelPreset>();
            if (!Directory.Exists(directory))
                return presets;
            // Files are taken in the order Directory.GetFiles returns them. Two files holding the
            // same preset name both end up in the list.
            foreach (var path in Directory.GetFiles(directory, "*.vfimgpreset"))
            {
                // A file that cannot be read as a preset is left out of the list.
                try
                {
                    // A file that deserialises to null or has a blank Name is skipped as well.
                    // Exceptions other than the three types caught below still propagate to the
                    // caller.
                    if (System.Text.Json.JsonSerializer.Deserialize<ImagePanelPreset>(File.ReadAllText(path)) is { } preset && !string.IsNullOrWhiteSpace(preset.Name))
                        presets.Add(preset);
                }
                catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
                {
                }
            }
            return presets;
        }

        /// <summary>
        /// Copies a preset into the settings. The preset keeps contrast and enhance amount as
        /// percentages, the settings as factors: 20 % contrast is a factor of 1.2.
        /// </summary>
        private static void ApplyImagePanelPresetToSettings(ImagePanelPreset preset, WorkspaceImageAdjustmentSettings settings)
        {
            // The mode is stored in the preset as a name and turned back into the enum value here.
            settings.Mode = ParseImageAdjustmentModeName(preset.Mode);
            settings.Brightness = preset.Brightness;
            // 20 % gives 1 + 0.2 = 1.2. -100 % gives 0, which is raised to 0.05, and 600 % gives
            // 7, which is held to 5.
            settings.Contrast = Math.Clamp(1 + preset.ContrastPercent / 100, 0.05, 5);
            settings.Gamma = preset.Gamma;
            settings.EnhanceRadius = preset.EnhanceRadius;
            // Only contrast is clamped; the enhance amount is just divided, so 150 % becomes 1.5,
            // and every other value is copied as given.
            settings.EnhanceAmount = preset.EnhanceAmountPercent / 100;
            settings.CellsPerInch = preset.CellsPerInch;
            settings.DitherAngleDegrees = preset.DitherAngleDegrees;
            settings.OutputDpi = preset.Dpi;
            settings.Threshold = preset.Threshold;
            settings.MinPowerPercent = preset.MinPowerPercent;
            settings.MaxPowerPercent = preset.MaxPowerPercent;
            settings.Negative = preset.Negative;
            // Settings receive a Clone of the preset's photo studio settings, or of a default when
            // the preset has none.
            settings.PhotoStudio = (preset.PhotoStudio ?? PhotoStudioSettings.CreateDefault()).Clone();
        }

        // The image panel's dark palette: control fill, control border and text.
        private static readonly SolidColorBrush ImagePanelControlBrush = new(Color.FromRgb(67, 67, 67));
        /// <summary>
        /// Used for control borders, and in combo boxes also as the highlight brush.
        /// </summary>
        private static readonly SolidColorBrush ImagePanelControlBorderBrush = new(Color.FromRgb(82, 82, 82));

        /// <summary>
        /// A framed preview: a title line over a clipped viewport holding the image. Item1 is the
        /// frame, Item2 the viewport that takes the mouse, Item3 the image, Item4 the title.
        /// </summary>
        private static (Border, Border, System.Windows.Controls.Image, TextBlock) CreateImagePanelPreview(
            string title,
            BitmapSource? source,
            int pixelWidth,
            int pixelHeight,
            System.Windows.Media.Brush borderBrush,
            System.Windows.Media.Brush mutedBrush)
        {
            var titleText = new TextBlock
            {
                Text = Loc.T(title),
                Foreground = mutedBrush,
                FontSize = 11,
                Margin = new Thickness(6, 3, 6, 3)
            };
            // Uniform stretch fits the whole image in the viewport with its aspect ratio kept;
            // zoom comes only from the RenderTransform.
            var image = new System.Windows.Controls.Image
            {
                Source = source,
                Stretch = Stretch.Uniform
            };
            // ClipToBounds keeps a zoomed image inside its frame. The transparent background makes
            // empty space hit-testable, so wheel and drag also work beside the picture.
            var viewport = new Border
            {
                ClipToBounds = true,
                Background = WpfBrushes.Transparent,
                Child = image,
                ToolTip = Loc.F("Immagine di {0} × {1} pixel", pixelWidth, pixelHeight)
            };
            // The title is docked at the top, and the viewport, as the last child, fills the
            // remaining space.
            var content = new DockPanel();
            DockPanel.SetDock(titleText, Dock.Top);
            content.Children.Add(titleText);
            content.Children.Add(viewport);
            var frame = new Border
            {
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                Child = content
            };
            return (frame, viewport, image, titleText);
        }

        /// <summary>
        /// Shows both images at one zoom and pan: a point p of the unzoomed viewport lands on
        /// centre + (p - centre) * scale + pan, the centre being the viewport's.
        /// </summary>
        private static void UpdateImagePanelPreviewMatrices(
            Border firstViewport,
            Border secondViewport,
            System.Windows.Controls.Image firstImage,
            System.Windows.Controls.Image secondImage,
            double scale,
            Vector pan)
        {
            // Example: in a 400-pixel-wide viewport with no offset, scale 2 and no pan, the X
            // translation is 200 × (1 − 2) = −200. The centre 200 stays at 200, and 300 moves to
            // 600 − 200 = 400, twice its distance from the centre.
            foreach (var (viewport, image) in new[] { (firstViewport, firstImage), (secondViewport, secondImage) })
            {
                // The transform works in the image's own coordinates, which start at its layout
                // offset inside the viewport.
                var offset = VisualTreeHelper.GetOffset(image);
                // If layout has not run yet, ActualWidth and ActualHeight are 0, so the centre
                // rests on the offset alone.
                var centerX = viewport.ActualWidth / 2.0 - offset.X;
                var centerY = viewport.ActualHeight / 2.0 - offset.Y;
                image.RenderTransform = new MatrixTransform(
                    scale, 0, 0, scale,
                    centerX * (1.0 - scale) + pan.X,
                    centerY * (1.0 - scale) + pan.Y);
            }
        }

        /// <summary>
        /// The unzoomed viewport point shown under focus, the inverse of the preview matrices.
        /// </summary>
        private static GerberPoint GetPreviewImagePoint(System.Windows.Controls.Image image, GerberPoint focus, double scale, Vector pan)
        {
            // If the image's parent is not a FrameworkElement, the image's own size is used for
            // the centre.
            var viewport = image.Parent as FrameworkElement ?? image;
            var centerX = viewport.ActualWidth / 2.0;
            var centerY = viewport.ActualHeight / 2.0;
            // Example: a 400-pixel-wide viewport, focus at 400, scale 2 and no pan give 200 + (400
            // − 200) / 2 = 300, the point the matrix above moves to 400. A scale of 0 would divide
            // by zero.
            return new GerberPoint(
                centerX + (focus.X - centerX - pan.X) / scale,
                centerY + (focus.Y - centerY - pan.Y) / scale);
        }

        /// <summary>
        /// Text buttons of the action rows, 27 pixels high to match the preset combo; the label is
        /// localised.
        /// </summary>
        private static System.Windows.Controls.Button CreateImagePanelCompactButton(string text, double width)
        {
            return new System.Windows.Controls.Button
            {
                Content = Loc.T(text),
                Width = width,
                Height = 27,
                Background = ImagePanelControlBrush,
                Foreground = WpfBrushes.White,
                BorderBrush = ImagePanelControlBorderBrush
            };
        }

        /// <summary>
        /// The glyph is shown as given and only the tooltip is localised; the right margin spaces
        /// the square buttons apart.
        /// </summary>
        private static System.Windows.Controls.Button CreateImagePanelSquareButton(string glyph, string toolTip)
        {
            return new System.Windows.Controls.Button
            {
                Content = glyph,
                ToolTip = Loc.T(toolTip),
                Width = 27,
                Height = 27,
                Margin = new Thickness(0, 0, 4, 0),
                Background = ImagePanelControlBrush,
                Foreground = WpfBrushes.White,
                BorderBrush = ImagePanelControlBorderBrush
            };
        }

        /// <summary>
        /// A footer button; the primary one is filled with the accent blue.
        /// </summary>
        private static System.Windows.Controls.Button CreateImagePanelActionButton(string text, double width, bool primary)
        {
            // The primary button is filled with accent blue and a darker blue border; the others
            // use the panel's control colours.
            return new System.Windows.Controls.Button
            {
                Content = Loc.T(text),
                Width = width,
                Height = 30,
                Background = primary ? new SolidColorBrush(Color.FromRgb(0, 120, 215)) : ImagePanelControlBrush,
                Foreground = WpfBrushes.White,
                BorderBrush = primary ? new SolidColorBrush(Color.FromRgb(0, 99, 177)) : ImagePanelControlBorderBrush
            };
        }

        /// <summary>
        /// Dark fill for the box, its drop-down and its items, which otherwise take the light
        /// system colours.
        /// </summary>
        private static void ApplyImagePanelComboBoxTheme(ComboBox combo)
        {
            // These three settings only colour the closed box itself.
            combo.Background = ImagePanelControlBrush;
            combo.Foreground = WpfBrushes.White;
            combo.BorderBrush = ImagePanelControlBorderBrush;
            // The drop-down and highlight are drawn with the system brush keys, so overriding them
            // in the combo's resources darkens the list for this combo alone.
            combo.Resources[SystemColors.WindowBrushKey] = ImagePanelControlBrush;
            combo.Resources[SystemColors.HighlightBrushKey] = ImagePanelControlBorderBrush;
            // Each item container gets the dark fill and white text through a style set on the
            // combo.
            var itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, ImagePanelControlBrush));
            itemStyle.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, WpfBrushes.White));
            combo.ItemContainerStyle = itemStyle;
        }

        /// <summary>
        /// The items are kept as given, since the dialog matches the selected text against them.
        /// </summary>
        private static ComboBox CreateImagePanelComboBox(IEnumerable<string> items)
        {
            // No colours are set here; callers apply ApplyImagePanelComboBoxTheme afterwards.
            var combo = new ComboBox
            {
                Height = 25,
                Margin = new Thickness(0, 2, 0, 2)
            };
            foreach (var item in items)
                combo.Items.Add(item);
            return combo;
        }

        /// <summary>
        /// Shared by the layer fields and the slider value boxes; a white caret keeps the cursor
        /// visible on the dark fill.
        /// </summary>
        private static System.Windows.Controls.TextBox CreateImagePanelTextBox(string text)
        {
            return new System.Windows.Controls.TextBox
            {
                Text = text,
                Height = 25,
                Margin = new Thickness(0, 2, 0, 2),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = ImagePanelControlBrush,
                Foreground = WpfBrushes.White,
                BorderBrush = ImagePanelControlBorderBrush,
                CaretBrush = WpfBrushes.White
            };
        }

        /// <summary>
        /// The header is localised, and the content is set by the caller.
        /// </summary>
        private static GroupBox CreateImagePanelGroupBox(string header)
        {
            return new GroupBox
            {
                Header = Loc.T(header),
                Foreground = WpfBrushes.White,
                BorderBrush = ImagePanelControlBorderBrush,
                Padding = new Thickness(2)
            };
        }

        /// <summary>
        /// Puts a label and its input in one row of the grid, in the given columns. Both sit in a
        /// grid of their own spanning those columns with the same widths, so the returned element
        /// shows or hides the whole field.
        /// </summary>
        private static FrameworkElement AddImagePanelField(Grid grid, int row, string label, FrameworkElement input, int labelColumn, int inputColumn)
        {
            // The widths are copied from the outer grid's columns, so a field spanning columns 2–3
            // of the layer grid gets 132 and 86 pixels.
            var field = new Grid();
            for (var column = labelColumn; column <= inputColumn; column++)
                field.ColumnDefinitions.Add(new ColumnDefinition { Width = grid.ColumnDefinitions[column].Width });
            var labelText = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = WpfBrushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            field.Children.Add(labelText);
            // The label always sits in the field's first column and the input in the last: for
            // columns 2 to 3 the input goes to field column 1. A span of more than two columns
            // leaves the middle columns empty.
            Grid.SetColumn(input, inputColumn - labelColumn);
            field.Children.Add(input);
            Grid.SetRow(field, row);
            Grid.SetColumn(field, labelColumn);
            Grid.SetColumnSpan(field, inputColumn - labelColumn + 1);
            grid.Children.Add(field);
            return field;
        }

        /// <summary>
        /// A labelled slider with a box showing its value in format; a number typed in the box
        /// moves the slider, held to its range. Item4 is the format.
        /// </summary>
        private static (Grid, WpfSlider, System.Windows.Controls.TextBox, string) CreateImagePanelSliderRow(string label, double minimum, double maximum, double value, string format)
        {
            // Label, slider and value box take 112 pixels, the remaining width and 64 pixels.
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            var labelText = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = WpfBrushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The slider and the box both start at the clamped value, so an out-of-range start
            // never shows.
            var slider = new WpfSlider
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = Math.Clamp(value, minimum, maximum),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            var valueBox = CreateImagePanelTextBox(slider.Value.ToString(format, System.Globalization.CultureInfo.CurrentCulture));
            // Every slider move rewrites the box in the row's format, so Gamma always shows three
            // decimals.
            slider.ValueChanged += (_, e) =>
                valueBox.Text = e.NewValue.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
            // Typing 250 in the contrast box sets the slider to 100, and the box then shows 100.
            // Text that does not parse leaves the slider as it was and shows its value again.
            void CommitValueText()
            {
                if (double.TryParse(valueBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var typed))
                    slider.Value = Math.Clamp(typed, minimum, maximum);
                // Unreadable or clamped text shows the slider's value again.
                valueBox.Text = slider.Value.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
            }
            // Leaving the box commits the text, and so does Enter.
            valueBox.LostFocus += (_, _) => CommitValueText();
            valueBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                    CommitValueText();
            };
            Grid.SetColumn(slider, 1);
            Grid.SetColumn(valueBox, 2);
            row.Children.Add(labelText);
            row.Children.Add(slider);
            row.Children.Add(valueBox);
            // The format is returned too, so other handlers can write the value in the same way.
            return (row, slider, valueBox, format);
        }
    }
}
