/*
 * Manages the image panel dialog: storing and exchanging presets, applying image adjustments to a
 * workspace item, and handing the result on to vector tracing or raster engraving. User presets
 * are kept as indented JSON files that are rewritten as a whole set after every change. Applying
 * settings loads the source file and runs the photo studio first. It then resamples the bitmap to
 * the item's millimetre size at the output DPI, runs the remaining adjustments and saves the
 * result as a new file. The Trace and Raster buttons first apply the changes without closing the
 * dialog, then close it and start their own work. Slider rows keep a slider and a text box in
 * step, and the trace dialog state handles preview zoom and per-mode default values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Mitania.ImageTracing;
using Mitania.Licensing;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// User presets are kept one file each, in the same format the export writes, under the
    /// per-user Vectorforge folder. Files of presets no longer in the list are removed.
    /// </summary>
    private static void SaveUserImagePanelPresets(List<ImagePanelPreset> presets)
    {
        // The directory is created on every save; CreateDirectory does nothing when it already
        // exists.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vectorforge", "ImagePanelPresets");
        Directory.CreateDirectory(directory);
        // Collects the paths written in this call, compared case-insensitively. If two preset
        // names sanitize to the same file name, the later preset overwrites the earlier file.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ImagePanelPreset preset in presets)
        {
            string path = Path.Combine(directory, SanitizeFileName(preset.Name) + ".vfimgpreset");
            File.WriteAllText(path, JsonSerializer.Serialize(preset, new JsonSerializerOptions { WriteIndented = true }));
            written.Add(path);
        }

        // Every .vfimgpreset file not written in this pass is deleted, so a preset removed from
        // the list loses its file. An empty list deletes every preset file in the folder.
        foreach (string stale in Directory.GetFiles(directory, "*.vfimgpreset").Where(path => !written.Contains(path)))
        {
            File.Delete(stale);
        }
    }

    /// <summary>
    /// Resamples the bitmap to the pixels the item needs at the output DPI (size in mm / 25.4 ×
    /// DPI on each side), so the raster modes work on the real dot grid. The result is frozen so
    /// it can leave the worker thread.
    /// </summary>
    private static BitmapSource PrepareImagePanelBitmapForOutput(BitmapSource source, double widthMm, double heightMm, double outputDpi)
    {
        // Example: a 50 mm side at 300 DPI gives 50 / 25.4 × 300 = 590.55, rounded to 591 pixels.
        // DPI values outside 10 to 1000 are clamped first.
        double dpi = Math.Clamp(outputDpi, 10d, 1000d);
        // Math.Max keeps each side at least one pixel, even for very small items.
        int targetWidth = Math.Max(1, (int)Math.Round(widthMm / 25.4 * dpi));
        int targetHeight = Math.Max(1, (int)Math.Round(heightMm / 25.4 * dpi));
        // A non-positive item size or an exact pixel match returns the source itself without
        // scaling. It is frozen only when it is not frozen yet and can be frozen.
        if (widthMm <= 0 || heightMm <= 0 || (targetWidth == source.PixelWidth && targetHeight == source.PixelHeight))
        {
            if (!source.IsFrozen && source.CanFreeze)
            {
                source.Freeze();
            }

            return source;
        }

        // Each axis is scaled on its own, so the result takes the item's aspect ratio, not the
        // image's. For example, 1000×500 pixels scaled to 591×295 gives factors 0.591 and 0.59.
        var scaled = new TransformedBitmap(source, new ScaleTransform(targetWidth / (double)source.PixelWidth, targetHeight / (double)source.PixelHeight));
        scaled.Freeze();
        return scaled;
    }

    /// <summary>
    /// The photo studio has already run on the prepared bitmap, so the settings of the remaining
    /// pass carry the default photo studio instead of applying it a second time.
    /// </summary>
    private static WorkspaceImageAdjustmentSettings CreateImagePanelPostPhotoStudioSettings(WorkspaceImageAdjustmentSettings settings)
    {
        // Each property is copied by name. Any property not listed here keeps the value a new
        // instance starts with, and PhotoStudio is always replaced.
        return new WorkspaceImageAdjustmentSettings
        {
            Mode = settings.Mode,
            Negative = settings.Negative,
            Brightness = settings.Brightness,
            Contrast = settings.Contrast,
            Gamma = settings.Gamma,
            Threshold = settings.Threshold,
            MinPowerPercent = settings.MinPowerPercent,
            MaxPowerPercent = settings.MaxPowerPercent,
            EnhanceRadius = settings.EnhanceRadius,
            EnhanceAmount = settings.EnhanceAmount,
            CellsPerInch = settings.CellsPerInch,
            DitherAngleDegrees = settings.DitherAngleDegrees,
            OutputDpi = settings.OutputDpi,
            PhotoStudio = PhotoStudioSettings.CreateDefault()
        };
    }

    private sealed partial class ImagePanelDialogContext
    {
        /// <summary>
        /// The pseudo-entry for the current settings and the built-in names are refused with a
        /// message. A user preset is removed only after a Yes answer, and the combo then returns to
        /// "Base".
        /// </summary>
        internal void DeletePresetButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the name is empty, no user preset matches, and the handler
            // returns without a message.
            string name = presetCombo.SelectedItem?.ToString() ?? string.Empty;
            if (string.Equals(name, "Impostazioni correnti", StringComparison.OrdinalIgnoreCase))
            {
                LocalizedMessageBox.Show(dialog, "Le impostazioni correnti non sono un preset salvato.", "Preset immagine", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (BuiltInImagePanelPresets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                LocalizedMessageBox.Show(dialog, "I preset predefiniti non possono essere eliminati.", "Preset immagine", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ImagePanelPreset preset = userPresets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (preset == null)
            {
                return;
            }

            if (LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.135", $"Eliminare il preset '{preset.Name}'?"), "Preset immagine", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            userPresets.Remove(preset);
            // Rewrites the files of the remaining presets; the stale-file pass removes the deleted
            // preset's file.
            SaveUserImagePanelPresets(userPresets);
            RefreshImagePanelPresetCombo("Base");
        }

        /// <summary>
        /// Any failure while reading, deserializing or validating ends in the same warning box, and
        /// the preset list is left unchanged.
        /// </summary>
        internal void ImportPresetButton_Click(object sender, RoutedEventArgs e)
        {
            var openDialog = new OpenFileDialog
            {
                Title = Loc.T("Importa preset immagine"),
                Filter = "Preset immagine (*.vfimgpreset;*.json)|*.vfimgpreset;*.json|Tutti i file (*.*)|*.*",
                CheckFileExists = true
            };
            if (openDialog.ShowDialog(dialog) != true)
            {
                return;
            }

            try
            {
                string json = File.ReadAllText(openDialog.FileName);
                ImagePanelPreset imported = JsonSerializer.Deserialize<ImagePanelPreset>(json);
                // A null result or a blank name is thrown so that it reaches the shared catch
                // block.
                if (imported == null || string.IsNullOrWhiteSpace(imported.Name))
                {
                    throw new InvalidDataException("Il file non contiene un preset valido.");
                }

                imported.Name = imported.Name.Trim();
                // A name that clashes with a built-in preset gets a suffix, so "Base" becomes
                // "Base importato" and built-ins are never shadowed.
                if (BuiltInImagePanelPresets.Any(p => string.Equals(p.Name, imported.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    imported.Name += " importato";
                }

                // An existing user preset with the same name is replaced at its current position;
                // otherwise the import is appended.
                int index = userPresets.FindIndex(p => string.Equals(p.Name, imported.Name, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    userPresets[index] = imported;
                }
                else
                {
                    userPresets.Add(imported);
                }

                SaveUserImagePanelPresets(userPresets);
                RefreshImagePanelPresetCombo(imported.Name);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.136", $"Impossibile importare il preset:\n{ex.Message}"), "Preset immagine", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The preset to export is chosen in this order: the current-settings entry captures the
        /// controls as "Impostazioni immagine"; otherwise a built-in match, then a user match, and
        /// finally the current controls captured under the selected name.
        /// </summary>
        internal void ExportPresetButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the fallback name usually matches no preset, so the current
            // controls are exported.
            string name = presetCombo.SelectedItem?.ToString() ?? "Preset immagine";
            ImagePanelPreset preset = string.Equals(name, "Impostazioni correnti", StringComparison.OrdinalIgnoreCase)
                ? CaptureCurrentImagePanelPreset("Impostazioni immagine")
                : BuiltInImagePanelPresets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? userPresets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? CaptureCurrentImagePanelPreset(name);

            var saveDialog = new SaveFileDialog
            {
                Title = Loc.T("Esporta preset immagine"),
                Filter = "Preset immagine (*.vfimgpreset)|*.vfimgpreset|JSON (*.json)|*.json",
                FileName = SanitizeFileName(preset.Name) + ".vfimgpreset",
                AddExtension = true
            };
            if (saveDialog.ShowDialog(dialog) != true)
            {
                return;
            }

            try
            {
                // Uses the same indented JSON as the user preset files, so an exported file can be
                // read back by the import handler.
                File.WriteAllText(saveDialog.FileName, JsonSerializer.Serialize(preset, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.137", $"Impossibile esportare il preset:\n{ex.Message}"), "Preset immagine", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The list is indexed directly, so at least one built-in preset must exist. The direction
        /// and invert-display controls are not part of the preset and are reset separately.
        /// </summary>
        internal void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyImagePanelPreset(BuiltInImagePanelPresets[0]);
            directionCombo.SelectedIndex = 0;
            invertDisplayCheckBox.IsChecked = false;
            OnImagePanelControlsChanged();
            RefreshImagePanelPresetCombo("Base");
        }

        /// <summary>
        /// Returns true only after the item has been updated, which lets the Trace and Raster
        /// handlers continue. A validation failure or an exception returns false and leaves the
        /// item untouched.
        /// </summary>
        internal async Task<bool> ApplyChangesAsync(bool closeDialog, string statusMessage)
        {
            WorkspaceImageAdjustmentSettings settings = CurrentImagePanelControlSettings();
            // Only Grayscale mode rejects a minimum power above the maximum; other modes pass
            // unchecked.
            if (settings.Mode == WorkspaceImageAdjustmentMode.Grayscale && settings.MinPowerPercent > settings.MaxPowerPercent)
            {
                LocalizedMessageBox.Show(dialog, "In Scala grigi la potenza minima non può essere maggiore della potenza massima.", "Pannello immagine", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Direct mode uses the source file as it is, with no processing and no new file.
                string outputPath = settings.Mode == WorkspaceImageAdjustmentMode.Direct
                    ? sourcePath
                    : await Task.Run(() =>
                    {
                        // Runs on a worker thread: the source is loaded with its side capped at
                        // RasterEngraveMaxProcessingSide, and the photo studio runs only when
                        // enabled. The bitmap is then resampled to the item size, and the
                        // remaining adjustments are saved as a new file tagged "image_adjust".
                        BitmapSource source = LoadImportBitmapSource(sourcePath, RasterEngraveMaxProcessingSide);
                        BitmapSource prepared = PrepareImagePanelBitmapForOutput(
                            settings.PhotoStudio.Enabled ? ProcessPhotoStudioBitmap(source, settings.PhotoStudio, CancellationToken.None) : source,
                            imageItem.Width,
                            imageItem.Height,
                            settings.OutputDpi);
                        WorkspaceImageAdjustmentSettings postSettings = CreateImagePanelPostPhotoStudioSettings(settings);
                        BitmapSource processed = ProcessWorkspaceImageBitmap(prepared, postSettings, true);
                        return SaveWorkspaceImageBitmap(sourcePath, processed, "image_adjust");
                    });

                // The undo snapshot is taken only after processing has succeeded and before the
                // item changes, so a failed apply leaves no undo entry.
                owner.SaveStateForUndo("ShowWorkspaceImageAdjustmentDialog");
                imageItem.ImagePath = outputPath;
                // Every apply in this dialog starts again from sourcePath, not from the previous
                // output, so adjustments do not stack.
                imageItem.OriginalImagePath = sourcePath;
                imageItem.IsSvgPlaceholder = false;
                WriteImagePanelSettingsToImageItem(settings);
                // The deferred raster cache for this item is invalidated before the visuals are
                // rebuilt.
                owner.InvalidateDeferredRasterCamCache(imageItem.Id);
                owner.ApplyItemToVisual(imageItem, true, true);
                owner.RefreshSelectionVisuals();
                owner.UpdateOperationPanelUI();
                owner.QueueSkiaWorkspaceRenderRefresh();
                owner.UpdateStatus(statusMessage);
                // Trace and Raster pass false here, so they can keep the dialog open until their
                // own checks pass.
                if (closeDialog)
                {
                    dialog.DialogResult = true;
                    dialog.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.008", $"Impossibile applicare la modifica immagine:\n{ex.Message}"), "Pannello immagine", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            finally
            {
                // Clears the wait cursor on success and on error. The validation return happens
                // before the cursor is set.
                Mouse.OverrideCursor = null;
            }
        }

        internal void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            dialog.DialogResult = false;
            dialog.Close();
        }

        /// <summary>
        /// Stops at the licensing check, or when applying fails. It closes the dialog only if the
        /// trace options dialog is confirmed, and tracing starts after the close.
        /// </summary>
        internal async void TraceButton_Click(object sender, RoutedEventArgs e)
        {
            if (!owner.EnsureFeatureAvailable(ProductFeature.ImageTracing, "Studio tracciamento vettoriale"))
            {
                return;
            }

            if (!await ApplyChangesAsync(false, "Immagine aggiornata. Apertura tracciamento..."))
            {
                return;
            }

            if (!owner.ShowImageTraceDialog(imageItem, out ImageTraceOptions traceOptions))
            {
                owner.UpdateStatus("Tracciamento chiuso senza generare vettori.");
                return;
            }

            dialog.DialogResult = true;
            dialog.Close();
            // Tracing works on the item as just updated by the apply.
            await owner.CreateTraceFromImageAsync(imageItem, traceOptions);
        }

        internal async void RasterButton_Click(object sender, RoutedEventArgs e)
        {
            WorkspaceImageAdjustmentSettings settings = CurrentImagePanelControlSettings();
            // The raster options are built before any change is applied, so an invalid setting
            // leaves the item as it was.
            if (!TryBuildImagePanelRasterOptions(settings, out RasterEngraveOptions rasterOptions, out string error))
            {
                LocalizedMessageBox.Show(dialog, error, "Pannello immagine", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!await ApplyChangesAsync(false, "Immagine aggiornata. Preparazione raster..."))
            {
                return;
            }

            // In Grayscale mode the power range goes to the raster output layer. Image layers
            // store min and max, push them to their raster items and remember them as defaults.
            // Other layers take the maximum as their power, and the item keeps both bounds.
            if (settings.Mode == WorkspaceImageAdjustmentMode.Grayscale)
            {
                WorkspaceLayer layer = owner.GetSafeRasterOutputLayer(owner.GetEffectiveLayerForItem(imageItem));
                double maxPower = Math.Clamp(settings.MaxPowerPercent, 0d, 100d);
                // Both values are clamped to 0–100 and the minimum never exceeds the maximum; for
                // example, min 150 and max 150 become 100 and 100.
                double minPower = Math.Min(Math.Clamp(settings.MinPowerPercent, 0d, 100d), maxPower);
                if (layer.IsImageLayer)
                {
                    layer.ImageMinPowerPercent = minPower;
                    layer.ImageMaxPowerPercent = maxPower;
                    owner.SyncImageLayerPowerRangeToRasterItems(layer);
                    owner.RememberDefaultImageLayerPowerRange(layer);
                }
                else
                {
                    layer.PowerPercent = maxPower;
                    imageItem.RasterMinPowerPercent = minPower;
                    imageItem.RasterMaxPowerPercent = maxPower;
                }

                currentLayerPowerPercent = maxPower;
                owner.UpdateOperationPanelUI();
            }

            dialog.DialogResult = true;
            dialog.Close();
            // Uses the ImagePath just written by the apply, which is the processed file or, in
            // Direct mode, the source.
            await owner.CreateRasterFromImageAsync(imageItem, rasterOptions, imageItem.ImagePath);
        }

        /// <summary>
        /// Stops the preview timer and cancels any preview in progress. The field is set to null so
        /// a disposed source is not used again.
        /// </summary>
        internal void Dialog_Closed(object sender, EventArgs e)
        {
            previewTimer.Stop();
            previewCancellation?.Cancel();
            previewCancellation?.Dispose();
            previewCancellation = null;
        }
    }

    /// <summary>
    /// Links a slider to a text box; the tuple holds the grid, slider, text box and the number
    /// format used for display.
    /// </summary>
    private sealed class AdjustmentSliderRow
    {
        /// <summary>
        /// Set only while UpdateText writes the box, so CommitText ignores the text change this
        /// causes.
        /// </summary>
        public bool internalUpdate;
        public (Grid, Slider, TextBox, string) row;
        public ImagePanelDialogContext state;

        internal void UpdateText()
        {
            internalUpdate = true;
            // The text is written in the current culture, while CommitText reads it with
            // TryParseDoubleInvariant.
            row.Item3.Text = row.Item2.Value.ToString(row.Item4, System.Globalization.CultureInfo.CurrentCulture);
            internalUpdate = false;
        }

        internal void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateText();
            state.ScheduleImagePanelPreview();
        }

        /// <summary>
        /// Valid text is clamped to the slider's range; invalid text is thrown away and the box
        /// shows the slider value again.
        /// </summary>
        internal void CommitText()
        {
            if (internalUpdate)
            {
                return;
            }

            if (TryParseDoubleInvariant(row.Item3.Text, out double value))
            {
                // Setting Value raises ValueChanged only when the value actually changes. The
                // UpdateText that follows also normalizes the box when the clamped value equals
                // the old one.
                row.Item2.Value = Math.Clamp(value, row.Item2.Minimum, row.Item2.Maximum);
                UpdateText();
                return;
            }

            UpdateText();
        }

        internal void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitText();
        }

        internal void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitText();
                // Clearing focus also raises LostFocus, which commits again with text that is
                // already normalized.
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }
    }

    private sealed partial class ImageTraceDialogState
    {
        /// <summary>
        /// Shared state for the trace dialog; its handlers read and change these fields instead of
        /// passing values between them.
        /// </summary>
        public ScaleTransform previewScale;
        public ImageTraceStudioUi ui;
        /// <summary>
        /// Each tuple holds the container row, slider and label; the container's Visibility shows
        /// or hides the whole row.
        /// </summary>
        public (FrameworkElement, Slider, TextBlock) lowQualityContourStrength;
        public (FrameworkElement, Slider, TextBlock) backgroundTolerance;
        public long previewVersion;
        public CancellationTokenSource previewCts;
        public BitmapFrame frame;
        public BitmapSource backgroundRemovedPreview;
        public double? backgroundRemovedPreviewTolerance;
        public WorkspaceItem imageItem;
        public ImageTraceResult latestResult;
        public byte[] encodedImageBytes;
        public BitmapSource latestPreviewSource;
        public bool suppressRefresh;
        public bool previewRefreshQueued;
        public DispatcherTimer previewTimer;
        public bool previewWorkerRunning;
        public Window dialog;
        public ImageTraceOptions pendingOptions;
        public bool accepted;

        internal void Preview_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the event is left unhandled for other handlers.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                return;
            }

            // Each wheel notch changes the zoom by 0.12 whatever the size of the delta, within
            // 0.25 to 5. For example, 1.0 becomes 1.12, and both axes always stay equal.
            double scale = Math.Clamp(previewScale.ScaleX + (e.Delta > 0 ? 0.12 : -0.12), 0.25, 5d);
            previewScale.ScaleX = scale;
            previewScale.ScaleY = scale;
            e.Handled = true;
        }

        /// <summary>
        /// Resets the tuning controls to fixed defaults for the selected mode. Index 2 gets
        /// contrast 1.1, blur 0 and simplify 0.7; the other indexes get 1.15, 1 and 0.8.
        /// </summary>
        internal void ApplyModeDefaults()
        {
            bool centerline = ui.ModeCombo.SelectedIndex == 2;
            bool outlineWithHoles = ui.ModeCombo.SelectedIndex == 1;
            ui.ThresholdModeCombo.SelectedIndex = 2;
            ui.BrightnessSlider.Value = 0d;
            ui.ContrastSlider.Value = centerline ? 1.1 : 1.15;
            ui.GammaSlider.Value = 1d;
            ui.AdaptiveBlockSlider.Value = 31d;
            ui.AdaptiveCSlider.Value = 7d;
            ui.BlurSlider.Value = centerline ? 0d : 1d;
            ui.SimplifySlider.Value = centerline ? 0.7 : 0.8;
            ui.MorphOpenSlider.Value = 0d;
            ui.CloseGapsCheck.IsChecked = true;
            ui.MorphCloseSlider.Value = 1d;
            ui.UseAlphaCheck.IsChecked = true;
            ui.DetectBackgroundCheck.IsChecked = false;
            ui.PreferLargestCheck.IsChecked = false;
            // Holes are ordered first only for mode index 1.
            ui.OrderHolesFirstCheck.IsChecked = outlineWithHoles;
            // The low-quality contour option is disabled for index 2, and its strength row is
            // shown only when the option is enabled and checked.
            ui.LowQualityContourCheck.IsEnabled = !centerline;
            lowQualityContourStrength.Item1.Visibility = !centerline && ui.LowQualityContourCheck.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            // RemoveBackgroundCheck is not reset here, so its tolerance row follows the checkbox's
            // current state.
            backgroundTolerance.Item1.Visibility = ui.RemoveBackgroundCheck.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Any index other than 0 or 1, including -1 with no selection, shows the third
            // description.
            ui.ModeDescription.Text = ui.ModeCombo.SelectedIndex switch
            {
                0 => "Crea il contorno esterno e conserva anche le parti staccate significative del disegno.",
                1 => "Conserva il bordo esterno, copia esattamente i vuoti interni della stessa maschera e analizza i toni solo sulle fotografie.",
                _ => "Riduce i tratti del disegno a una linea centrale. Usa il preset dedicato come punto di partenza."
            };
        }
    }
}
