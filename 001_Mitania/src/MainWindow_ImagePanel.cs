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
            public override string ToString() => Label;
        }

        /// <summary>
        /// Opens the image panel for one workspace image and blocks until it is closed. The source
        /// file must exist; otherwise a warning is shown and nothing changes. OK writes the
        /// settings into the item, and Tracing replaces the item with a traced one. Layer power,
        /// direct mode and scan direction are written as they are edited, not on OK.
        /// </summary>
        private void ShowWorkspaceImageAdjustmentDialog(WorkspaceItem imageItem)
        {
            // Uses OriginalImagePath when it is set and the file exists on disk, otherwise
            // ImagePath.
            var sourcePath =
                !string.IsNullOrWhiteSpace(imageItem.OriginalImagePath) &&
                File.Exists(imageItem.OriginalImagePath)
                    ? imageItem.OriginalImagePath
                    : imageItem.ImagePath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                Mitania.Localization.LocalizedMessageBox.Show(this,
                    "Il file originale dell'immagine non è disponibile.",
                    "Pannello immagine", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var sourcePixelWidth = 0;
            var sourcePixelHeight = 0;
            BitmapSource previewSource;
            BitmapSource processingSource;
            try
            {
                // Decodes the image twice. A preview-sized copy, capped at 900, goes to the left
                // pane. A copy capped at RasterEngraveMaxProcessingSide feeds the processed
                // preview.
                previewSource = LoadImportBitmapSource(sourcePath, 900);
                processingSource = LoadImportBitmapSource(
                    sourcePath, RasterEngraveMaxProcessingSide);
                // DelayCreation lets the frame report the file's full pixel size without decoding
                // it. This size, not the downscaled one, goes to the previews and to
                // ApplySettingsToImageItem.
                var decoder = BitmapFrame.Create(
                    new Uri(sourcePath, UriKind.Absolute),
                    BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None);
                sourcePixelWidth = decoder.PixelWidth;
                sourcePixelHeight = decoder.PixelHeight;
            }
            catch (Exception ex)
            {
                Mitania.Localization.LocalizedMessageBox.Show(this,
                    Loc.F("Dynamic.006", $"Impossibile leggere l'immagine:\n{ex.Message}"),
                    "Pannello immagine", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var initialSettings = CreateWorkspaceImageAdjustmentSettingsFromItem(imageItem);
            var imageRasterLayer = GetSafeRasterOutputLayer(
                GetEffectiveLayerForItem(imageItem));
            // Direct is never edited as its own mode in this dialog; it is turned into Grayscale
            // here. The layer flag and RasterMode record it only when the DirectImage feature is
            // available. Without the feature, the item still opens in Grayscale.
            if (initialSettings.Mode == WorkspaceImageAdjustmentMode.Direct)
            {
                if (IsProFeatureAvailable(Mitania.Licensing.ProductFeature.DirectImage))
                {
                    imageRasterLayer.ImageDirectMode = true;
                    imageItem.RasterMode = "Scala grigi (potenza variabile)";
                }
                initialSettings.Mode = WorkspaceImageAdjustmentMode.Grayscale;
            }
            var directImageEnabled = IsProFeatureAvailable(Mitania.Licensing.ProductFeature.DirectImage) &&
                imageRasterLayer.ImageDirectMode;
            // The layer power used below to convert older settings. It is the image-specific max
            // for image layers and the general power otherwise, clamped to 0–100.
            var currentLayerPowerPercent = imageRasterLayer.IsImageLayer
                ? Math.Clamp(imageRasterLayer.ImageMaxPowerPercent, 0.0, 100.0)
                : Math.Clamp(imageRasterLayer.PowerPercent, 0.0, 100.0);
            // Version 5 settings stored Min/Max as a share of the layer power, so they are
            // rescaled here to real machine power. Example: with layer power 60, a stored min of
            // 10 and max of 100 become 6 and 60. From version 6 on, stored values are used as they
            // are.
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
                // Versions 1 to 4 kept no power range, so the range is taken as 0 up to the layer
                // power. Version 0, meaning never saved, is not touched here and gets the first
                // built-in preset below.
                initialSettings.MinPowerPercent = 0.0;
                initialSettings.MaxPowerPercent = currentLayerPowerPercent;
            }
            // For an image layer, the layer's own min and max override anything stored on the
            // item. Min is then capped so it never exceeds max.
            if (imageRasterLayer.IsImageLayer)
            {
                initialSettings.MaxPowerPercent = Math.Clamp(
                    imageRasterLayer.ImageMaxPowerPercent, 0.0, 100.0);
                initialSettings.MinPowerPercent = Math.Min(
                    Math.Clamp(imageRasterLayer.ImageMinPowerPercent, 0.0, 100.0),
                    initialSettings.MaxPowerPercent);
            }
            // photoStudioSettings is held apart from initialSettings.PhotoStudio. It is rebuilt
            // from it every time a preset, an import or a reset replaces the settings.
            var photoStudioSettings = (initialSettings.PhotoStudio ??
                PhotoStudioSettings.CreateDefault()).Clone();
            // A RasterSettingsVersion of 0 means the item was never adjusted. The first built-in
            // preset is applied, and the photo-studio settings are taken from it again.
            var hasStoredSettings = imageItem.RasterSettingsVersion > 0;
            if (!hasStoredSettings)
            {
                ApplyImagePanelPresetToSettings(BuiltInImagePanelPresets[0], initialSettings);
                photoStudioSettings = (initialSettings.PhotoStudio ??
                    PhotoStudioSettings.CreateDefault()).Clone();
            }

            var dialog = new Window
            {
                Title = Loc.T("Pannello immagine"),
                Owner = this,
                Width = 1040,
                Height = StandardMainWindowMinimumHeight,
                MinWidth = CompactMainWindowMinimumWidth,
                MinHeight = 650,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResizeWithGrip,
                Background = new SolidColorBrush(
                    Color.FromRgb(31, 31, 31)),
                Foreground = WpfBrushes.White
            };
            ResponsiveWindowSizing.Attach(dialog, StandardMainWindowMinimumHeight, 560, 10);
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

            var root = new Grid { Background = backgroundBrush };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialog.Content = root;

            var previewGrid = new Grid
            {
                Margin = new Thickness(10, 10, 10, 2),
                MinHeight = 330
            };
            previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A one-pixel column that holds the divider between the two previews.
            previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(previewGrid, 0);
            root.Children.Add(previewGrid);

            var originalPreview = CreateImagePanelPreview(
                "Originale", previewSource, sourcePixelWidth, sourcePixelHeight, borderBrush, mutedBrush);
            Grid.SetColumn(originalPreview.Item1, 0);
            previewGrid.Children.Add(originalPreview.Item1);

            var preview = new Border
            {
                Background = splitBrush,
                Margin = new Thickness(10, 0, 10, 0)
            };
            Grid.SetColumn(preview, 1);
            previewGrid.Children.Add(preview);

            var processedPreview = CreateImagePanelPreview(
                "Elaborata", null, sourcePixelWidth, sourcePixelHeight, borderBrush, mutedBrush);
            Grid.SetColumn(processedPreview.Item1, 2);
            previewGrid.Children.Add(processedPreview.Item1);

            // One scale and one pan are shared by both previews, which keeps their zoom and pan
            // linked.
            var previewScale = 1.0;
            var previewPan = new Vector(0, 0);
            GerberPoint? dragStart = null;
            var dragPanStart = new Vector(0, 0);

            void ApplyPreviewView()
            {
                UpdateImagePanelPreviewMatrices(
                    originalPreview.Item2, processedPreview.Item2,
                    originalPreview.Item3, processedPreview.Item3, previewScale, previewPan);
            }

            void SetPreviewView(double scale, Vector pan)
            {
                previewScale = scale;
                previewPan = pan;
                ApplyPreviewView();
            }

            void PreviewWheel(object? sender, MouseWheelEventArgs e)
            {
                if (e.Delta == 0)
                    return;

                // A sender that is not a Border falls back to the original preview.
                var targetBorder = sender as Border ?? originalPreview.Item2;
                var targetImage = ReferenceEquals(targetBorder, processedPreview.Item2)
                    ? processedPreview.Item3
                    : originalPreview.Item3;
                var focus = e.GetPosition(targetBorder);
                var imagePoint = GetPreviewImagePoint(
                    targetImage, focus, previewScale, previewPan);

                // Each event applies one fixed step of 1.18, whatever the delta size, and the
                // scale stays between 0.2 and 12. At a limit the method returns before setting
                // Handled, so the wheel event keeps bubbling.
                var factor = e.Delta > 0 ? 1.18 : 1.0 / 1.18;
                var targetScale = Math.Clamp(previewScale * factor, 0.2, 12.0);
                if (Math.Abs(targetScale - previewScale) < 0.001)
                    return;

                // Before layout the border has no size, so the origin is used as the centre.
                var imageCenter = targetBorder.ActualWidth <= 0 ||
                    targetBorder.ActualHeight <= 0
                    ? new Vector(0, 0)
                    : new Vector(targetBorder.ActualWidth / 2.0,
                        targetBorder.ActualHeight / 2.0);
                // The pan is solved so that centre + (imagePoint - centre) * targetScale + pan
                // falls on the cursor, which keeps the pixel under the pointer fixed while
                // zooming. Example: a 400x300 border has centre (200,150). With the cursor at
                // (300,150), imagePoint (250,150) and targetScale 2, pan.X is 300 - 200 - 50 * 2 =
                // 0.
                var pan = new Vector(
                    focus.X - imageCenter.X - (imagePoint.X - imageCenter.X) * targetScale,
                    focus.Y - imageCenter.Y - (imagePoint.Y - imageCenter.Y) * targetScale);
                SetPreviewView(targetScale, pan);
                e.Handled = true;
            }

            // Capturing the mouse keeps move and release events coming to this border while the
            // pointer is dragged outside it.
            void PreviewDown(object? sender, MouseButtonEventArgs e)
            {
                if (sender is not Border targetBorder)
                    return;

                dragStart = e.GetPosition(targetBorder);
                dragPanStart = previewPan;
                targetBorder.CaptureMouse();
                e.Handled = true;
            }

            // The new pan is the pan at the time of the press plus the pointer's offset since
            // then. Moves without the left button held do nothing.
            void PreviewMove(object? sender, WpfMouseEventArgs e)
            {
                if (dragStart == null || e.LeftButton != MouseButtonState.Pressed ||
                    sender is not Border targetBorder)
                    return;

                var current = e.GetPosition(targetBorder);
                var start = dragStart.Value;
                SetPreviewView(previewScale,
                    dragPanStart + new Vector(current.X - start.X,
                        current.Y - start.Y));
            }

            // dragStart is cleared even when the sender is not a Border, which ends any drag.
            void PreviewUp(object? sender, MouseButtonEventArgs e)
            {
                if (sender is Border targetBorder)
                    targetBorder.ReleaseMouseCapture();
                dragStart = null;
            }

            // Both previews share the same handlers, so either one can start a zoom or a drag.
            foreach (var previewBorder in new[]
                     { originalPreview.Item2, processedPreview.Item2 })
            {
                previewBorder.MouseWheel += PreviewWheel;
                previewBorder.MouseLeftButtonDown += PreviewDown;
                previewBorder.MouseMove += PreviewMove;
                previewBorder.MouseLeftButtonUp += PreviewUp;
            }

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
            var presetCombo = new ComboBox
            {
                Width = UiDockMaxVerticalFreeOffset,
                Height = 27,
                Background = panelBrush,
                Foreground = WpfBrushes.White,
                BorderBrush = borderBrush,
                Margin = new Thickness(0, 0, 4, 0)
            };
            ApplyImagePanelComboBoxTheme(presetCombo);
            presetRow.Children.Add(presetCombo);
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

            var invertDisplayCheckBox = new WpfCheckBox
            {
                Content = Loc.T("Inverti display"),
                Foreground = WpfBrushes.White,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            presetRow.Children.Add(invertDisplayCheckBox);

            var optionsGrid = new Grid
            {
                Margin = new Thickness(10, 4, 10, 0)
            };
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RotationHandleOffset) });
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            Grid.SetRow(optionsGrid, 2);
            root.Children.Add(optionsGrid);

            var layerGroup = CreateImagePanelGroupBox("Impostazioni livello");
            Grid.SetColumn(layerGroup, 0);
            optionsGrid.Children.Add(layerGroup);

            var layerFields = new Grid
            {
                Margin = new Thickness(8, 5, 8, 7)
            };
            layerFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            layerFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layerFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
            layerFields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            // Seven rows: mode and Negative, cells and interval, angle and DPI, threshold, min
            // power, max power, and the scan expander.
            for (int gridRow = 0; gridRow < 7; gridRow++)
            {
                layerFields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            layerGroup.Content = layerFields;

            var modeCombo = CreateImagePanelComboBox(
                new[] { "Soglia", "Ordinato", "Atkinson", "Dithering",
                    "Stucki", "Jarvis", "Retino stampa", "Mezzetinte", "Schizzo",
                    "Scala grigi" });
            ApplyImagePanelComboBoxTheme(modeCombo);
            AddImagePanelField(layerFields, 0, "Modalità immagine", modeCombo, 0, 1);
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

            var cellsBox = CreateImagePanelTextBox(
                initialSettings.CellsPerInch.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture));
            AddImagePanelField(layerFields, 1, "Celle per pollice", cellsBox, 0, 1);
            // A missing or zero DPI falls back to 318 and is clamped to 10–1000. Taking
            // SvgMillimetresPerInch as 25.4, 318 DPI shows as an interval of 0.080 mm.
            var outputDpi = Math.Clamp(
                initialSettings.OutputDpi <= 0 ? 318.0 : initialSettings.OutputDpi, 10.0, 1000.0);
            var intervalBox = CreateImagePanelTextBox(
                (SvgMillimetresPerInch / outputDpi).ToString(
                    "0.000", System.Globalization.CultureInfo.CurrentCulture));
            AddImagePanelField(layerFields, 1, "Intervallo linea (mm)", intervalBox, 2, 3);
            var angleBox = CreateImagePanelTextBox(
                initialSettings.DitherAngleDegrees.ToString(
                    "0.0", System.Globalization.CultureInfo.CurrentCulture));
            AddImagePanelField(layerFields, 2, "Angolo mezzetoni", angleBox, 0, 1);
            var dpiBox = CreateImagePanelTextBox(
                outputDpi.ToString("0.0",
                    System.Globalization.CultureInfo.CurrentCulture));
            AddImagePanelField(layerFields, 2, "DPI", dpiBox, 2, 3);

            var thresholdBox = CreateImagePanelTextBox(
                initialSettings.Threshold.ToString(System.Globalization.CultureInfo.CurrentCulture));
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
            if (IsProFeatureAvailable(Mitania.Licensing.ProductFeature.PhotoStudio))
            {
                imagePanel.Children.Add(photoStudioRow);
            }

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
            var okButton = CreateImagePanelActionButton("Crea raster", 115, true);
            okButton.IsDefault = true;
            if (directImageEnabled)
            {
                okButton.IsEnabled = false;
                okButton.ToolTip = Loc.T("Il raster è già pronto: Immagine diretta è attiva nel layer Immagine.");
            }
            var cancelButton = CreateImagePanelActionButton("Annulla", 90, false);
            cancelButton.IsCancel = true;
            cancelButton.Margin = new Thickness(8, 0, 0, 0);
            footerRight.Children.Add(okButton);
            footerRight.Children.Add(cancelButton);

            // suppressEvents marks programmatic changes, so the handlers and SchedulePreview
            // ignore them.
            var suppressEvents = false;
            var userPresets = LoadUserImagePanelPresets();
            var refreshingPresetCombo = false;

            void RefreshPresetCombo(string? selectedName = null)
            {
                // refreshingPresetCombo stops the SelectionChanged handler from applying a preset
                // while items are cleared and re-added.
                refreshingPresetCombo = true;
                presetCombo.Items.Clear();
                foreach (var builtIn in BuiltInImagePanelPresets)
                {
                    presetCombo.Items.Add(new ImagePanelPresetItem(builtIn.Name, builtIn.Name, false));
                }

                // A user preset named CurrentImagePanelPresetName is not listed. User presets
                // follow the built-ins, sorted by name without regard to case.
                foreach (var preset in userPresets
                             .Where(p => !string.Equals(p.Name, CurrentImagePanelPresetName,
                                 StringComparison.OrdinalIgnoreCase))
                             .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                {
                    presetCombo.Items.Add(new ImagePanelPresetItem(preset.Name, preset.Name, true));
                }

                // With no explicit name, an item with stored settings targets
                // CurrentImagePanelPresetName, and a new item targets the first built-in. If
                // nothing matches, the combo is left with no selection.
                var target = selectedName ?? (hasStoredSettings
                    ? CurrentImagePanelPresetName
                    : BuiltInImagePanelPresets[0].Name);
                foreach (ImagePanelPresetItem item in presetCombo.Items)
                {
                    if (string.Equals(item.Value, target, StringComparison.OrdinalIgnoreCase))
                    {
                        presetCombo.SelectedItem = item;
                        break;
                    }
                }
                refreshingPresetCombo = false;
            }
            // These literal names must match a listed item; otherwise the combo starts with no
            // selection.
            RefreshPresetCombo(hasStoredSettings ? "Impostazioni correnti" : "Base");

            // Commas are turned into dots and the text is parsed with the invariant culture, so
            // "1,5" and "1.5" both read as 1.5. Values below minimum fail. Values above maximum
            // are clamped silently, without rewriting the box. On failure the ref target is left
            // untouched. With integer set, halves round away from zero.
            bool Parse(System.Windows.Controls.TextBox box,
                ref double value, double minimum,
                double? maximum = null, bool integer = false)
            {
                var normalized = (box.Text ?? string.Empty)
                    .Trim().Replace(',', '.');
                double number;
                if (!double.TryParse(normalized,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out number) || number < minimum)
                    return false;
                if (maximum != null)
                    number = Math.Min(number, maximum.Value);
                if (integer)
                    number = Math.Round(number, MidpointRounding.AwayFromZero);
                value = number;
                return true;
            }

            void UpdateModeUi(WorkspaceImageAdjustmentMode mode)
            {
                thresholdRow.Visibility = mode ==
                    WorkspaceImageAdjustmentMode.Threshold
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                var grayscale = mode ==
                    WorkspaceImageAdjustmentMode.Grayscale;
                minPowerRow.Visibility = grayscale
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                maxPowerRow.Visibility = grayscale
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            void RefreshPhotoStudioState()
            {
                photoStudioState.Text = photoStudioSettings.Enabled
                    ? Loc.F("PhotoStudio.Active", $"Studio foto: {photoStudioSettings.ProfileName}")
                    : Loc.K("PhotoStudio.Inactive");
                photoStudioState.Foreground = photoStudioSettings.Enabled
                    ? new SolidColorBrush(Color.FromRgb(126, 211, 255))
                    : mutedBrush;
            }

            UpdateModeUi(ResolveImagePanelMode(initialSettings.Mode));
            var syncingResolution = false;

            WorkspaceImageAdjustmentSettings? pendingPreview = null;
            // A debounce timer: edits only restart it, and rendering begins 180 ms after the last
            // edit.
            var previewTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(180)
            };
            CancellationTokenSource? previewCancellation = null;
            var previewRequestId = 0;
            // Runs on the UI thread once the debounce expires. Each run cancels the previous token
            // and takes a new request id. After the await, a result is shown only if its token was
            // not cancelled and no newer request, from here or from SchedulePreview, has bumped
            // the id. This stops a slow, older render from overwriting a newer one.
            async void PreviewTimerTick(object? sender, EventArgs e)
            {
                previewTimer.Stop();
                if (pendingPreview == null)
                    return;

                var settings = pendingPreview;
                pendingPreview = null;
                previewCancellation?.Cancel();
                previewCancellation?.Dispose();
                var cancellation = new CancellationTokenSource();
                previewCancellation = cancellation;
                var requestId = ++previewRequestId;
                try
                {
                    var processedPreviewSource = await Task.Run(() =>
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        return ApplyImagePanelPreviewAdjustmentsCancellable(
                            processingSource, settings, cancellation.Token);
                    }, cancellation.Token);
                    if (cancellation.IsCancellationRequested ||
                        requestId != previewRequestId)
                        return;
                    processedPreview.Item3.Source = processedPreviewSource;
                }
                catch (OperationCanceledException)
                {
                    // A newer preview request replaced this one before it
                    // could finish. Nothing to display.
                }
                finally
                {
                    // A newer tick or SchedulePreview may already have replaced or cleared
                    // previewCancellation. Only the source still owned by this run is disposed and
                    // cleared.
                    if (ReferenceEquals(previewCancellation, cancellation))
                    {
                        previewCancellation.Dispose();
                        previewCancellation = null;
                    }
                }
            }
            previewTimer.Tick += PreviewTimerTick;

            // Hooks every Slider found anywhere in the row tuple, whatever its position.
            void WatchSliderRow(System.Runtime.CompilerServices.ITuple row)
            {
                for (var index = 0; index < row.Length; index++)
                {
                    if (row[index] is WpfSlider slider)
                        slider.ValueChanged += (_, __) => SchedulePreview();
                }
            }
            WatchSliderRow(contrastRow);
            WatchSliderRow(brightnessRow);
            WatchSliderRow(gammaRow);
            WatchSliderRow(enhanceRadiusRow);
            WatchSliderRow(enhanceAmountRow);
            var grayscalePowerInitialized = imageItem.RasterSettingsVersion >= 6 ||
                initialSettings.Mode == WorkspaceImageAdjustmentMode.Grayscale;

            // Every edit passes through here. If either power box fails to parse, nothing is
            // scheduled and the signature is left as it is. The preview then shows the last valid
            // settings until both boxes are valid again.
            void SchedulePreview(
                bool reprocessPreview = true,
                bool invalidateCachedRaster = true)
            {
                if (suppressEvents)
                    return;
                if (!Parse(minPowerBox, ref initialSettings.MinPowerPercent,
                        0.0, 100.0) ||
                    !Parse(maxPowerBox, ref initialSettings.MaxPowerPercent,
                        0.0, 100.0))
                    return;
                // Keeps min <= max: a min typed above max is pulled down to max, and the box text
                // is not rewritten.
                initialSettings.MinPowerPercent = Math.Min(
                    initialSettings.MinPowerPercent,
                    initialSettings.MaxPowerPercent);
                initialSettings.MaxPowerPercent = Math.Max(
                    initialSettings.MaxPowerPercent,
                    initialSettings.MinPowerPercent);
                // Power values reach the image layer as soon as both boxes parse, not only on OK.
                if (imageRasterLayer.IsImageLayer)
                {
                    imageRasterLayer.ImageMaxPowerPercent =
                        initialSettings.MaxPowerPercent;
                    imageRasterLayer.ImageMinPowerPercent =
                        initialSettings.MinPowerPercent;
                    grayscalePowerInitialized = true;
                }
                UpdateModeUi(initialSettings.Mode);
                // The snapshot is taken now, so edits made before the timer fires don't change
                // this request. Only the newest snapshot is ever rendered.
                pendingPreview = initialSettings.Clone();
                // With reprocessPreview false, the current processed image stays visible and any
                // running render continues. The timer still restarts, so a new render follows 180
                // ms later.
                if (reprocessPreview)
                {
                    previewRequestId++;
                    previewCancellation?.Cancel();
                    previewCancellation?.Dispose();
                    previewCancellation = null;
                    processedPreview.Item3.Source = null;
                }
                // The invert-display toggle passes false for both flags because it only changes
                // preview backgrounds and labels, not any setting.
                if (invalidateCachedRaster)
                    lastVectorizationSettingsSignature = string.Empty;
                // Stop followed by Start restarts the 180 ms interval, so a burst of edits leads
                // to one render after the last edit.
                previewTimer.Stop();
                previewTimer.Start();
            }

            // Picking Direct turns on the layer's direct mode, when the feature is licensed, and
            // then sets the combo back to Grayscale with events suppressed so this handler is not
            // re-entered. Any other mode turns direct mode off on the layer at once.
            modeCombo.SelectionChanged += (_, __) =>
            {
                if (suppressEvents || modeCombo.SelectedItem == null)
                    return;
                var mode = ResolveImagePanelMode(
                    ((ImagePanelModeItem)modeCombo.SelectedItem).Mode);
                bool limitActivation = false;
                if (mode == WorkspaceImageAdjustmentMode.Direct)
                {
                    if (IsProFeatureAvailable(Mitania.Licensing.ProductFeature.DirectImage))
                    {
                        imageRasterLayer.ImageDirectMode = true;
                        imageItem.RasterMode = "Scala grigi (potenza variabile)";
                        directImageEnabled = true;
                        limitActivation = true;
                    }
                    mode = WorkspaceImageAdjustmentMode.Grayscale;
                    suppressEvents = true;
                    // First throws if no item has the Mode "Grayscale".
                    modeCombo.SelectedItem = modeCombo.Items.OfType<ImagePanelModeItem>()
                        .First(item => item.Mode == "Grayscale");
                    suppressEvents = false;
                }
                else
                {
                    imageRasterLayer.ImageDirectMode = false;
                }
                initialSettings.Mode = mode;
                UpdateModeUi(initialSettings.Mode);
                SchedulePreview();
                if (limitActivation)
                    UpdateVectorResolutionWarningAndControls();
            };

            // The stored direction also records the Negative state at the moment of this change.
            // Toggling Negative on its own does not rewrite it.
            directionCombo.SelectionChanged += (_, __) =>
            {
                if (suppressEvents || directionCombo.SelectedItem == null)
                    return;
                var horizontal = directionCombo.SelectedItem is ImagePanelModeItem item &&
                    string.Equals(item.Mode, "Horizontal", StringComparison.OrdinalIgnoreCase);
                imageItem.RasterDirection = horizontal
                    ? (negativeCheckBox.IsChecked == true
                        ? Loc.T("Orizzontale negativo")
                        : Loc.T("Orizzontale"))
                    : (negativeCheckBox.IsChecked == true
                        ? Loc.T("Verticale negativo")
                        : Loc.T("Verticale"));
            };

            negativeCheckBox.Checked += (_, __) =>
            {
                initialSettings.Negative = true;
                SchedulePreview();
            };
            negativeCheckBox.Unchecked += (_, __) =>
            {
                initialSettings.Negative = false;
                SchedulePreview();
            };

            void SetPreviewDisplayInverted(bool inverted)
            {
                foreach (var previewBorder in new[]
                         { originalPreview.Item2, processedPreview.Item2 })
                    previewBorder.Background = inverted ? WpfBrushes.White : splitBrush;
                originalPreview.Item4.Text = inverted
                    ? Loc.T("Originale (invertita)")
                    : Loc.T("Originale");
                processedPreview.Item4.Text = inverted
                    ? Loc.T("Elaborata (invertita)")
                    : Loc.T("Elaborata");
            }

            invertDisplayCheckBox.Checked += (_, __) =>
            {
                SetPreviewDisplayInverted(true);
                SchedulePreview(false, false);
            };
            invertDisplayCheckBox.Unchecked += (_, __) =>
            {
                SetPreviewDisplayInverted(false);
                SchedulePreview(false, false);
            };

            cellsBox.TextChanged += (_, __) =>
            {
                // syncingResolution blocks re-entry among the three linked resolution boxes while
                // one of them is being handled.
                if (suppressEvents || syncingResolution)
                    return;
                syncingResolution = true;
                if (Parse(cellsBox, ref initialSettings.CellsPerInch, 10.0, 1000.0))
                {
                    const double preparationDpi = 96.0;
                    // Cells per inch and output DPI are kept equal. Taking SvgMillimetresPerInch
                    // as 25.4: 254 cells per inch is 10 cells per mm. That gives a GridCellWidth
                    // of 96 / 10 = 9.6 and an interval of 0.100 mm.
                    var cellsPerMillimetre =
                        initialSettings.CellsPerInch / SvgMillimetresPerInch;
                    initialSettings.GridCellWidth = Math.Max(
                        0.01, preparationDpi / cellsPerMillimetre);
                    initialSettings.GridOutputCellWidth = initialSettings.GridCellWidth;
                    initialSettings.OutputDpi = initialSettings.CellsPerInch;
                    // suppressEvents stops the DPI and interval handlers from reacting to these
                    // programmatic writes. It must be cleared before SchedulePreview, which
                    // returns at once while it is set.
                    suppressEvents = true;
                    dpiBox.Text = initialSettings.OutputDpi.ToString(
                        "0.0", System.Globalization.CultureInfo.CurrentCulture);
                    intervalBox.Text = (SvgMillimetresPerInch /
                        initialSettings.OutputDpi).ToString(
                        "0.000",
                        System.Globalization.CultureInfo.CurrentCulture);
                    suppressEvents = false;
                    SchedulePreview();
                    UpdateVectorResolutionWarningAndControls();
                }
                else
                {
                    // An unparsable or too-small entry keeps the previous value but still
                    // reschedules the preview.
                    SchedulePreview();
                }
                syncingResolution = false;
            };

            // An angle below -90 is rejected; one above 90 is clamped to 90.
            angleBox.TextChanged += (_, __) =>
            {
                if (Parse(angleBox, ref initialSettings.DitherAngleDegrees, -90.0, 90.0))
                    SchedulePreview();
            };

            // The threshold is a whole number from 0 to 255. Larger values are treated as 255, and
            // halves round away from zero.
            thresholdBox.TextChanged += (_, __) =>
            {
                double threshold = initialSettings.Threshold;
                if (Parse(thresholdBox, ref threshold, 0, 255, true))
                {
                    initialSettings.Threshold = (int)threshold;
                    SchedulePreview();
                }
            };

            dpiBox.TextChanged += (_, __) =>
            {
                if (suppressEvents || syncingResolution)
                    return;
                syncingResolution = true;
                double dpi = initialSettings.OutputDpi > 0
                    ? initialSettings.OutputDpi
                    : 318.0;
                if (Parse(dpiBox, ref dpi, 10.0, 1000.0))
                {
                    initialSettings.OutputDpi = dpi;
                    const double preparationDpi = 96.0;
                    var cellsPerMillimetre = dpi / SvgMillimetresPerInch;
                    initialSettings.GridCellWidth = Math.Max(
                        0.01, preparationDpi / cellsPerMillimetre);
                    initialSettings.GridOutputCellWidth = initialSettings.GridCellWidth;
                    initialSettings.CellsPerInch = dpi;
                    suppressEvents = true;
                    cellsBox.Text = dpi.ToString(
                        "0.0", System.Globalization.CultureInfo.CurrentCulture);
                    intervalBox.Text = (SvgMillimetresPerInch / dpi).ToString(
                        "0.000",
                        System.Globalization.CultureInfo.CurrentCulture);
                    suppressEvents = false;
                    SchedulePreview();
                    UpdateVectorResolutionWarningAndControls();
                }
                else
                {
                    SchedulePreview();
                }
                syncingResolution = false;
            };

            intervalBox.TextChanged += (_, __) =>
            {
                if (suppressEvents || syncingResolution)
                    return;
                syncingResolution = true;
                var intervalText = (intervalBox.Text ?? string.Empty).Trim().Replace(',', '.');
                double mm;
                if (double.TryParse(intervalText,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out mm) && mm >= 0.01 && mm <= 25.4)
                {
                    // The accepted range here is in millimetres. Taking SvgMillimetresPerInch as
                    // 25.4, 0.1 mm gives 254 DPI, 0.01 mm gives 2540 and 25.4 mm gives 1.
                    var dpi = SvgMillimetresPerInch / mm;
                    var normalizedIntervalText = mm.ToString(
                        "0.000", System.Globalization.CultureInfo.InvariantCulture);
                    initialSettings.GridCellWidth = mm;
                    initialSettings.GridOutputCellWidth = mm;
                    initialSettings.OutputDpi = dpi;
                    initialSettings.CellsPerInch = dpi;
                    suppressEvents = true;
                    cellsBox.Text = dpi.ToString(
                        "0.0", System.Globalization.CultureInfo.CurrentCulture);
                    dpiBox.Text = dpi.ToString(
                        "0.0", System.Globalization.CultureInfo.CurrentCulture);
                    // The box is rewritten only when its text differs from the 0.000 form. The
                    // caret is then moved to the end so typing can continue.
                    if (!string.Equals(
                            NormalizeImagePanelNumberText(intervalBox.Text),
                            normalizedIntervalText,
                            StringComparison.Ordinal))
                    {
                        intervalBox.Text = normalizedIntervalText;
                        intervalBox.CaretIndex = intervalBox.Text.Length;
                    }
                    suppressEvents = false;
                    SchedulePreview();
                    UpdateVectorResolutionWarningAndControls();
                }
                else
                {
                    SchedulePreview();
                }
                syncingResolution = false;
            };

            // OpenPhotoStudioDialog can replace both the photo-studio settings and the main
            // settings through ref. The label is refreshed only when it returns true.
            photoStudioButton.Click += (_, __) =>
            {
                if (!OpenPhotoStudioDialog(dialog, sourcePath,
                        ref photoStudioSettings, ref initialSettings))
                    return;

                photoStudioState.Text = photoStudioSettings.Enabled
                    ? Loc.F("PhotoStudio.Active", $"Studio foto: {photoStudioSettings.ProfileName}")
                    : Loc.K("PhotoStudio.Inactive");
                photoStudioState.Foreground = photoStudioSettings.Enabled
                    ? new SolidColorBrush(Color.FromRgb(126, 211, 255))
                    : mutedBrush;
                SchedulePreview();
            };

            // Built-in presets are looked up first, so a user preset that shares a built-in's name
            // is never applied from here.
            presetCombo.SelectionChanged += (_, __) =>
            {
                if (refreshingPresetCombo ||
                    presetCombo.SelectedItem is not ImagePanelPresetItem item)
                    return;

                WorkspaceImageAdjustmentSettings? preset =
                    BuiltInImagePanelPresets.FirstOrDefault(
                        p => string.Equals(p.Name, item.Value,
                            StringComparison.OrdinalIgnoreCase)) ??
                    userPresets.FirstOrDefault(
                        p => string.Equals(p.Name, item.Value, StringComparison.OrdinalIgnoreCase));
                if (preset == null)
                    return;
                ApplyImagePanelPresetToSettings(preset, initialSettings);
                photoStudioSettings = (initialSettings.PhotoStudio ??
                    PhotoStudioSettings.CreateDefault()).Clone();
                photoStudioState.Text = photoStudioSettings.Enabled
                    ? Loc.F("PhotoStudio.Active", $"Studio foto: {photoStudioSettings.ProfileName}")
                    : Loc.K("PhotoStudio.Inactive");
                SchedulePreview();
            };

            // Saves the current settings, including the dialog's current photo-studio settings, to
            // a file named after the preset. It then reloads all user presets from disk and
            // selects the new one.
            savePresetButton.Click += (_, __) =>
            {
                var preset = initialSettings.Clone();
                preset.IsBuiltIn = false;
                var dialogResult = ShowTextInputDialog(dialog,
                    Loc.T("Salva preset immagine"), Loc.T("Nome del preset:"),
                    preset.Name, BuildUniqueImagePresetName(preset.Name));
                if (!dialogResult.Confirmed)
                    return;

                var name = (dialogResult.Value ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(name))
                {
                    Mitania.Localization.LocalizedMessageBox.Show(dialog,
                        Loc.T("Specificare un nome preset valido."), Loc.T("Preset immagine"), MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                preset.Name = name;
                preset.IsBuiltIn = false;
                preset.SelectedPresetName = name;
                preset.PhotoStudio = photoStudioSettings.Clone();
                SaveImagePanelPresetFile(BuildImagePanelPresetPath(name), preset);
                userPresets = LoadUserImagePanelPresets();
                RefreshPresetCombo(name);
            };

            deletePresetButton.Click += (_, __) =>
            {
                // Only user presets can be deleted; for a built-in, a message is shown instead.
                if (presetCombo.SelectedItem is not ImagePanelPresetItem item || !item.IsUser)
                {
                    Mitania.Localization.LocalizedMessageBox.Show(dialog,
                        Loc.T("Selezionare un preset salvato da eliminare."), Loc.T("Preset immagine"), MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                if (Mitania.Localization.LocalizedMessageBox.Show(dialog,
                        Loc.F("Dynamic.010", $"Eliminare il preset '{item.Value}'?"),
                        Loc.T("Preset immagine"), MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                var path = MakeFileNameFromPresetName(item.Value);
                if (File.Exists(path))
                    File.Delete(path);
                userPresets = LoadUserImagePanelPresets();
                // RefreshPresetCombo suppresses SelectionChanged, so reselecting "Base" after a
                // delete only changes the combo and leaves the current settings as they were. The
                // same holds after save and import.
                RefreshPresetCombo("Base");
            };

            importPresetButton.Click += (_, __) =>
            {
                try
                {
                    var raw = ShowTextInputDialogCore(dialog,
                        "Importa schema", "File schema (.json o .xcpreset):", "",
                        "Schemi immagine|*.json;*.xcpreset|JSON|*.json|" +
                        "XCPRESET|*.xcpreset|Tutti i file|*.*");
                    if (!raw.Confirmed)
                        return;
                    var path = (raw.Value ?? string.Empty).Trim().Trim('"');
                    // A bare file name is resolved against the preset directory. A missing file,
                    // or a preset that fails to load, ends the import without a message.
                    if (!string.IsNullOrWhiteSpace(path) &&
                        !Path.IsPathRooted(path))
                        path = Path.Combine(
                            ImagePanelPresetDirectory, path);
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                        return;
                    var preset = LoadImagePanelPresetFile(path);
                    if (preset == null)
                        return;
                    var fileName = Path.GetFileNameWithoutExtension(path);
                    if (!string.IsNullOrWhiteSpace(fileName))
                        preset.Name = fileName;
                    preset.IsBuiltIn = false;
                    // The file name becomes the preset name, and BuildUniqueImagePresetName is
                    // then applied to it.
                    preset.Name = BuildUniqueImagePresetName(preset.Name);
                    preset.SelectedPresetName = preset.Name;
                    var destination = BuildImagePanelPresetPath(preset.Name);
                    Directory.CreateDirectory(ImagePanelPresetDirectory);
                    // Copying a file onto itself is skipped. Otherwise the source file is copied
                    // unchanged, overwriting any file at the destination.
                    if (!string.Equals(Path.GetFullPath(path),
                            Path.GetFullPath(destination),
                            StringComparison.OrdinalIgnoreCase))
                        File.Copy(path, destination, true);
                    userPresets = LoadUserImagePanelPresets();
                    RefreshPresetCombo(preset.Name);
                    // The preset is applied explicitly because the selection made by
                    // RefreshPresetCombo does not trigger the preset handler.
                    ApplyImagePanelPresetToSettings(
                        preset, initialSettings);
                    photoStudioSettings = (initialSettings.PhotoStudio ??
                        PhotoStudioSettings.CreateDefault()).Clone();
                    photoStudioState.Text = photoStudioSettings.Enabled
                        ? Loc.F("PhotoStudio.Active", $"Studio foto: {photoStudioSettings.ProfileName}")
                        : Loc.K("PhotoStudio.Inactive");
                    SchedulePreview();
                    Mitania.Localization.LocalizedMessageBox.Show(dialog,
                        Loc.F("Dynamic.011", $"Preset '{preset.Name}' importato in:\n{destination}"),
                        Loc.T("Preset immagine"), MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Mitania.Localization.LocalizedMessageBox.Show(dialog, ex.Message,
                        Loc.T("Importa preset"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            exportPresetButton.Click += (_, __) =>
            {
                if (presetCombo.SelectedItem is not ImagePanelPresetItem item)
                    return;
                try
                {
                    WorkspaceImageAdjustmentSettings preset;
                    // A user preset is reread from disk. If its file is gone or fails to load, the
                    // first built-in preset is exported in its place under the chosen file name.
                    // Built-in presets are saved straight from the built-in list.
                    if (item.IsUser)
                    {
                        var path = MakeFileNameFromPresetName(item.Value);
                        var loaded = File.Exists(path) ? LoadImagePanelPresetFile(path) : null;
                        preset = loaded ?? BuiltInImagePanelPresets[0].Clone();
                    }
                    else
                    {
                        preset = BuiltInImagePanelPresets.FirstOrDefault(p =>
                            string.Equals(p.Name, item.Value, StringComparison.OrdinalIgnoreCase)) ??
                            BuiltInImagePanelPresets[0].Clone();
                    }

                    var defaultFileName = SanitizeFileName(preset.Name) + ".json";
                    var raw = ShowTextInputDialogCore(dialog,
                        Loc.T("Esporta preset"), Loc.T("Nome file:"), defaultFileName,
                        "JSON|*.json|Tutti i file|*.*", false);
                    if (!raw.Confirmed)
                        return;
                    var fileName = InferFileNameFromDatabasePath(raw.Value ?? string.Empty, ".json");
                    if (string.IsNullOrWhiteSpace(fileName))
                        return;
                    Directory.CreateDirectory(ImagePanelPresetDirectory);
                    var destination = Path.Combine(ImagePanelPresetDirectory, fileName);
                    SaveImagePanelPresetFile(destination, preset);
                    Mitania.Localization.LocalizedMessageBox.Show(dialog,
                        Loc.F("Dynamic.012", $"Preset esportato in:\n{destination}"), Loc.T("Preset immagine"), MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Mitania.Localization.LocalizedMessageBox.Show(dialog, ex.Message,
                        Loc.T("Esporta preset"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            resetButton.Click += (_, __) =>
            {
                ApplyImagePanelPresetToSettings(
                    BuiltInImagePanelPresets[0], initialSettings);
                photoStudioSettings = (initialSettings.PhotoStudio ??
                    PhotoStudioSettings.CreateDefault()).Clone();
                photoStudioState.Text = photoStudioSettings.Enabled
                    ? Loc.F("PhotoStudio.Active", $"Studio foto: {photoStudioSettings.ProfileName}")
                    : Loc.K("PhotoStudio.Inactive");
                SchedulePreview();
            };
            cancelButton.Click += (_, __) => dialog.DialogResult = false;

            tracingButton.Click += async (_, __) =>
            {
                double threshold = initialSettings.Threshold;
                // The boxes are parsed in order and parsing stops at the first failure. Boxes
                // already parsed by then have written their values into initialSettings. Threshold
                // goes through a local double because the setting is an int.
                if (!Parse(cellsBox, ref initialSettings.CellsPerInch, 10.0, 1000.0) ||
                    !Parse(angleBox, ref initialSettings.DitherAngleDegrees, -90.0, 90.0) ||
                    !Parse(thresholdBox, ref threshold, 0, 255, true) ||
                    !Parse(dpiBox, ref initialSettings.OutputDpi, 10.0, 1000.0) ||
                    !Parse(minPowerBox, ref initialSettings.MinPowerPercent, 0.0, 100.0) ||
                    !Parse(maxPowerBox, ref initialSettings.MaxPowerPercent, 0.0, 100.0))
                {
                    Mitania.Localization.LocalizedMessageBox.Show(dialog,
                        Loc.T("Verificare i parametri numerici. Il DPI deve essere compreso tra 10 e 1000."),
                        Loc.T("Pannello immagine"), MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                initialSettings.Threshold = (int)threshold;
                try
                {
                    // Pending and running previews are cancelled first, so none can replace the
                    // processed image once the item goes to tracing.
                    previewCancellation?.Cancel();
                    previewCancellation?.Dispose();
                    previewCancellation = null;
                    previewRequestId++;
                    previewTimer.Stop();
                    pendingPreview = null;

                    // Settings are written to the item before the resolution check. They stay
                    // applied even if the user declines the warning or tracing returns null.
                    ApplySettingsToImageItem(
                        imageItem,
                        imageRasterLayer,
                        sourcePath,
                        sourcePixelWidth,
                        sourcePixelHeight,
                        initialSettings);
                    lastVectorizationSettingsSignature = string.Empty;
                    var postLimit = UpdateVectorResolutionWarningAndControls();
                    if (postLimit.HasWarning)
                    {
                        var continueGeneration = ShowVectorResolutionWarning(
                            postLimit.PathCount, GetRasterResolutionMode());
                        if (!continueGeneration)
                            return;
                    }

                    var traced = await GenerateTracedImageItemAsync(imageItem);
                    if (traced == null)
                        return;

                    var tracingLayer = GetSafeRasterOutputLayer(
                        _jobPlanController.ResolveEffectiveLayer(imageItem.Layer));
                    // The traced item replaces the source item in the workspace. The dialog closes
                    // only after the removal and the addition are both done.
                    Workspace.Remove(imageItem);
                    traced.Layer = ImportImageToLaserLayer;
                    traced.RasterOutputLayer = tracingLayer!.Name;
                    Workspace.Add(traced);
                    dialog.DialogResult = true;
                }
                catch (Exception ex)
                {
                    Mitania.Localization.LocalizedMessageBox.Show(dialog,
                        Loc.F("Dynamic.013", $"Impossibile completare il tracciamento.\n{ex.Message}"),
                        Loc.T("Tracciamento immagini"), MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            };

            okButton.Click += (_, __) =>
            {
                // The same validation as for tracing, but without tracing.
                double threshold = initialSettings.Threshold;
                if (!Parse(cellsBox, ref initialSettings.CellsPerInch, 10.0, 1000.0) ||
                    !Parse(angleBox, ref initialSettings.DitherAngleDegrees, -90.0, 90.0) ||
                    !Parse(thresholdBox, ref threshold, 0, 255, true) ||
                    !Parse(dpiBox, ref initialSettings.OutputDpi, 10.0, 1000.0) ||
                    !Parse(minPowerBox, ref initialSettings.MinPowerPercent, 0.0, 100.0) ||
                    !Parse(maxPowerBox, ref initialSettings.MaxPowerPercent, 0.0, 100.0))
                {
                    Mitania.Localization.LocalizedMessageBox.Show(dialog,
                        Loc.T("Verificare i parametri numerici. Il DPI deve essere compreso tra 10 e 1000."),
                        Loc.T("Pannello immagine"), MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                initialSettings.Threshold = (int)threshold;

                ApplySettingsToImageItem(
                    imageItem, imageRasterLayer, sourcePath,
                    sourcePixelWidth, sourcePixelHeight, initialSettings);
                lastVectorizationSettingsSignature = string.Empty;
                dialog.DialogResult = true;
            };
            // Stops the timer and cancels any render still running, so neither touches the closed
            // window.
            dialog.Closed += (_, __) =>
            {
                previewTimer.Stop();
                previewCancellation?.Cancel();
                previewCancellation?.Dispose();
            };

            // Opening the dialog runs SchedulePreview. That already writes the parsed power values
            // to an image layer and resets lastVectorizationSettingsSignature.
            RefreshPhotoStudioState();
            ApplyPreviewView();
            SchedulePreview();
            dialog.ShowDialog();
        }

        /// <summary>
        /// Copies a preset into the settings. The preset keeps contrast and enhance amount as
        /// percentages, the settings as factors: 20 % contrast is a factor of 1.2.
        /// </summary>
        private static void ApplyImagePanelPresetToSettings(ImagePanelPreset preset, WorkspaceImageAdjustmentSettings settings)
        {
            settings.Mode = blw(preset.Mode);
            settings.Brightness = preset.Brightness;
            settings.Contrast = Math.Clamp(1 + preset.ContrastPercent / 100, 0.05, 5);
            settings.Gamma = preset.Gamma;
            settings.EnhanceRadius = preset.EnhanceRadius;
            settings.EnhanceAmount = preset.EnhanceAmountPercent / 100;
            settings.CellsPerInch = preset.CellsPerInch;
            settings.DitherAngleDegrees = preset.DitherAngleDegrees;
            settings.OutputDpi = preset.Dpi;
            settings.Threshold = preset.Threshold;
            settings.MinPowerPercent = preset.MinPowerPercent;
            settings.MaxPowerPercent = preset.MaxPowerPercent;
            settings.Negative = preset.Negative;
            settings.PhotoStudio = (preset.PhotoStudio ?? PhotoStudioSettings.CreateDefault()).Clone();
        }

        // The image panel's dark palette: control fill, control border and text.
        private static readonly SolidColorBrush ImagePanelControlBrush = new(Color.FromRgb(67, 67, 67));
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
            var image = new System.Windows.Controls.Image
            {
                Source = source,
                Stretch = Stretch.Uniform
            };
            var viewport = new Border
            {
                ClipToBounds = true,
                Background = WpfBrushes.Transparent,
                Child = image,
                ToolTip = Loc.F("Immagine di {0} × {1} pixel", pixelWidth, pixelHeight)
            };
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
            foreach (var (viewport, image) in new[] { (firstViewport, firstImage), (secondViewport, secondImage) })
            {
                // The transform works in the image's own coordinates, which start at its layout
                // offset inside the viewport.
                var offset = VisualTreeHelper.GetOffset(image);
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
            var viewport = image.Parent as FrameworkElement ?? image;
            var centerX = viewport.ActualWidth / 2.0;
            var centerY = viewport.ActualHeight / 2.0;
            return new GerberPoint(
                centerX + (focus.X - centerX - pan.X) / scale,
                centerY + (focus.Y - centerY - pan.Y) / scale);
        }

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
            combo.Background = ImagePanelControlBrush;
            combo.Foreground = WpfBrushes.White;
            combo.BorderBrush = ImagePanelControlBorderBrush;
            combo.Resources[SystemColors.WindowBrushKey] = ImagePanelControlBrush;
            combo.Resources[SystemColors.HighlightBrushKey] = ImagePanelControlBorderBrush;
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
            var combo = new ComboBox
            {
                Height = 25,
                Margin = new Thickness(0, 2, 0, 2)
            };
            foreach (var item in items)
                combo.Items.Add(item);
            return combo;
        }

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
            var slider = new WpfSlider
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = Math.Clamp(value, minimum, maximum),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            var valueBox = CreateImagePanelTextBox(slider.Value.ToString(format, System.Globalization.CultureInfo.CurrentCulture));
            slider.ValueChanged += (_, e) =>
                valueBox.Text = e.NewValue.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
            void CommitValueText()
            {
                if (double.TryParse(valueBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var typed))
                    slider.Value = Math.Clamp(typed, minimum, maximum);
                // Unreadable or clamped text shows the slider's value again.
                valueBox.Text = slider.Value.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
            }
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
            return (row, slider, valueBox, format);
        }
    }
}
