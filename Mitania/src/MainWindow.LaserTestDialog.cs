/*
 * Handles the laser test dialog's events through delegates captured from the dialog, so these
 * handlers read and refresh the form without touching its controls directly. The preset buttons
 * change the stored power/speed presets found by Id. Each change normalises and saves the
 * preferences and then rebuilds the preset list. Option handlers refresh the preview, and those
 * that show or hide fields update field visibility first. Generate reads and validates the
 * settings, asks before clearing a non-empty canvas, may remember the last power/speed values,
 * then builds the test and closes the dialog. PowerSpeedLabelLayout sizes the margins, labels and
 * header of a power/speed grid from its cell size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow
{
    private sealed partial class LaserTestDialogHandlers
    {
        // Captured from the dialog: getSelectedPreset reads the selected preset, refreshPresetList rebuilds the preset list
        // selecting an id, updateSettingsFromUi reads the form, refreshPreview refreshes the preview, updateFieldVisibility updates
        // the panels for the chosen options and updateKerfFieldVisibility the kerf fields.
        internal MainWindow owner = null!;
        /// <summary>
        /// Update and Generate call updateSettingsFromUi(false) before reading this object, so it
        /// holds the form's current values at that point.
        /// </summary>
        internal LaserTestSettings settings = null!;
        internal Window dialog = null!;
        internal Func<LaserPowerSpeedPresetConfiguration?> getSelectedPreset = null!;
        internal Action<string?> refreshPresetList = null!;
        internal Action<bool> updateSettingsFromUi = null!, refreshPreview = null!;
        internal Action updateFieldVisibility = null!, updateKerfFieldVisibility = null!;

        /// <summary>
        /// Reads the form before asking for confirmation, then rebuilds the preset from the current
        /// settings. The rebuilt preset keeps the selected preset's name and Id and replaces it at
        /// the same position in the list.
        /// </summary>
        internal void UpdatePreset_Click(object sender, RoutedEventArgs e)
        {
            LaserPowerSpeedPresetConfiguration? selected = getSelectedPreset();
            if (selected == null)
            {
                return;
            }

            updateSettingsFromUi(false);
            if (LocalizedMessageBox.Show(
                    dialog,
                    Loc.F("Dynamic.065", $"Aggiornare il preset \"{selected.Name}\" con i valori attuali?"),
                    "Aggiorna preset test",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            LaserTestPreferencesConfiguration preferences = owner.GetLaserTestPreferences();
            // If the Id is no longer present, nothing is saved and refreshPresetList(null) runs.
            int index = preferences.PowerSpeedPresets.FindIndex(
                preset => string.Equals(preset.Id, selected.Id, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                refreshPresetList(null);
                return;
            }

            LaserPowerSpeedPresetConfiguration updatedPreset = owner.CreatePowerSpeedPresetFromSettings(settings, selected.Name, selected.Id);
            preferences.PowerSpeedPresets[index] = updatedPreset;
            // Normalises and saves before refreshing, so the rebuilt list shows the saved state
            // and reselects the updated Id.
            preferences.Normalize();
            owner.SaveLaserTestPreferencesImmediately();
            refreshPresetList(updatedPreset.Id);
            owner.UpdateStatus(Loc.F("FinalDynamic.068", $"Preset test aggiornato: {updatedPreset.Name}."));
        }

        /// <summary>
        /// Cancelling the name prompt, or having no selection, leaves everything unchanged.
        /// </summary>
        internal void RenamePreset_Click(object sender, RoutedEventArgs e)
        {
            LaserPowerSpeedPresetConfiguration? selected = getSelectedPreset();
            if (selected == null ||
                !owner.TryPromptLaserTestPresetName(dialog, "Rinomina preset test", selected.Name, out string newName))
            {
                return;
            }

            LaserTestPreferencesConfiguration preferences = owner.GetLaserTestPreferences();
            // The duplicate check skips the preset being renamed, so changing only the letter case
            // of its own name is allowed. Names compare with current-culture rules ignoring case,
            // while Ids compare ordinally ignoring case.
            if (preferences.PowerSpeedPresets.Any(preset =>
                    !string.Equals(preset.Id, selected.Id, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(preset.Name, newName, StringComparison.CurrentCultureIgnoreCase)))
            {
                LocalizedMessageBox.Show(
                    dialog,
                    "Esiste già un preset con questo nome.",
                    "Preset test",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The preset is looked up again by Id, ignoring case. If it has gone since selection,
            // refreshPresetList(null) runs and nothing is saved.
            LaserPowerSpeedPresetConfiguration? renamedPreset = preferences.PowerSpeedPresets.FirstOrDefault(
                preset => string.Equals(preset.Id, selected.Id, StringComparison.OrdinalIgnoreCase));
            if (renamedPreset == null)
            {
                refreshPresetList(null);
                return;
            }

            // The preset object in the preferences list is renamed in place.
            renamedPreset.Name = newName;
            preferences.Normalize();
            owner.SaveLaserTestPreferencesImmediately();
            refreshPresetList(renamedPreset.Id);
            owner.UpdateStatus(Loc.F("FinalDynamic.069", $"Preset test rinominato: {renamedPreset.Name}."));
        }

        /// <summary>
        /// After confirmation every preset with the selected Id, ignoring case, is removed.
        /// Preferences are saved even if none matched, and the list is rebuilt with no preferred
        /// selection.
        /// </summary>
        internal void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            LaserPowerSpeedPresetConfiguration? selected = getSelectedPreset();
            if (selected == null)
            {
                return;
            }

            if (LocalizedMessageBox.Show(
                    dialog,
                    Loc.F("Dynamic.066", $"Eliminare il preset \"{selected.Name}\"?\n\nI valori già applicati alla finestra non verranno modificati."),
                    "Elimina preset test",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            LaserTestPreferencesConfiguration preferences = owner.GetLaserTestPreferences();
            preferences.PowerSpeedPresets.RemoveAll(
                preset => string.Equals(preset.Id, selected.Id, StringComparison.OrdinalIgnoreCase));
            preferences.Normalize();
            owner.SaveLaserTestPreferencesImmediately();
            refreshPresetList(null);
            owner.UpdateStatus(Loc.F("FinalDynamic.070", $"Preset test eliminato: {selected.Name}."));
        }

        /// <summary>
        /// The preview is refreshed with true before field visibility is updated.
        /// </summary>
        internal void ReloadControls_Click(object sender, RoutedEventArgs e)
        {
            refreshPreview(true);
            updateFieldVisibility();
        }

        /// <summary>
        /// Kerf field visibility is updated first, then general visibility runs both before and
        /// after refreshPreview(true).
        /// </summary>
        internal void TestKindSelection_Changed(object sender, SelectionChangedEventArgs e)
        {
            updateKerfFieldVisibility();
            updateFieldVisibility();
            refreshPreview(true);
            updateFieldVisibility();
        }

        /// <summary>
        /// Handlers of options that show or hide fields call updateFieldVisibility before refreshPreview(false).
        /// The others call only refreshPreview(false).
        /// </summary>
        internal void PowerSpeedModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void PowerSpeedSizingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void IncludeOuterCutCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void IncludeOuterCutCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void UseCustomCellGapCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void UseCustomCellGapCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void FillIntervalModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void PhotoDirectionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void PhotoScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void PhotoIncludeOuterCutCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void PhotoIncludeOuterCutCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void SampleAirAssistCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void SampleAirAssistCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void OuterCutAirAssistCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void OuterCutAirAssistCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void PhotoAirAssistCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void PhotoAirAssistCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void PhotoOuterCutAirAssistCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void PhotoOuterCutAirAssistCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void IncludeTestInformationCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void IncludeTestInformationCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void IncludeMachineNameCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void IncludeMachineNameCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            updateFieldVisibility();
            refreshPreview(false);
        }

        internal void ScanOffsetCorrectedCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void ScanOffsetCorrectedCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void IncludeDateCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void IncludeDateCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void IncludeAirAssistStateCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void IncludeAirAssistStateCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void ClearCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        internal void ClearCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            refreshPreview(false);
        }

        /// <summary>
        /// Runs on every text change in a bound value box, so each keystroke refreshes the preview
        /// with false.
        /// </summary>
        internal void Value_TextChanged(object sender, TextChangedEventArgs e)
        {
            refreshPreview(false);
        }

        /// <summary>
        /// The order matters: read the form, validate, confirm clearing, remember values, generate,
        /// close. A validation error or a declined clearing prompt returns before anything is saved
        /// or generated.
        /// </summary>
        internal void Generate_Click(object sender, RoutedEventArgs e)
        {
            updateSettingsFromUi(false);
            string? validationError = owner.ValidateLaserTestSettings(settings);
            if (validationError != null)
            {
                LocalizedMessageBox.Show(validationError, "Test laser V2", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The clearing prompt appears only when the option is set and the canvas holds at
            // least one item; any answer but OK stops generation.
            if (settings.ClearCanvasBeforeGenerate &&
                owner._workspaceItems.Count > 0 &&
                LocalizedMessageBox.Show(
                    "Hai scelto di svuotare il canvas prima di generare il test. Gli oggetti attuali verranno rimossi, ma l'operazione resta in undo.",
                    "Test laser V2",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            LaserTestPreferencesConfiguration preferences = owner.GetLaserTestPreferences();
            // Only power/speed tests are remembered, stored as a preset under a fixed name and Id
            // and saved before the test is generated.
            if (preferences.RememberLastPowerSpeedValues && settings.Kind == LaserTestKind.PowerSpeed)
            {
                preferences.LastPowerSpeedValues = owner.CreatePowerSpeedPresetFromSettings(settings, "Ultimi valori", "last-used");
                owner.SaveLaserTestPreferencesImmediately();
            }

            owner.GenerateLaserTestV2(settings);
            // Setting DialogResult closes a window shown with ShowDialog and returns true to its
            // caller.
            dialog.DialogResult = true;
        }
    }

    /// <summary>
    /// Matches a preset by name using current-culture rules ignoring case; the name is empty until
    /// set.
    /// </summary>
    private sealed class PresetNameMatch
    {
        public string presetName = string.Empty;

        internal bool Matches(LaserPowerSpeedPresetConfiguration preset)
        {
            return string.Equals(preset.Name, presetName, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Layout helper for a power/speed grid: power varies across the columns and speed down the
    /// rows. The two widest-label fields are widths per unit of label height. ComputeMetrics
    /// derives sizes from a cell size, and finalMetrics holds the chosen result for later width
    /// estimates.
    /// </summary>
    private sealed class PowerSpeedLabelLayout
    {
        public LaserTestSettings settings = null!;
        public int columns;
        public int rows;
        public MainWindow owner = null!;
        public double widestPowerAtUnitHeight;
        public IReadOnlyList<string> informationLines = Array.Empty<string>();
        public double widestSpeedAtUnitHeight;
        public (double Margin, double SpeedLabelWidth, double HeaderHeight, double CellGap, double OuterCutMargin,
            double TitleHeight, double LabelHeight, double Spacing, double InformationLineHeight,
            double InformationLineSpacing, double InformationBlockHeight) finalMetrics;

        /// <summary>
        /// Interpolates the power for the column and rounds it with Math.Round's default to-even
        /// rule, so 42.5 prints as P42.
        /// </summary>
        internal string FormatPowerLabel(int index)
        {
            return $"P{Math.Round(InterpolateLaserTest(settings.MinPower, settings.MaxPower, columns, index))}";
        }

        /// <summary>
        /// Speed is converted to the current display unit before rounding, so the label shows the
        /// unit the user sees.
        /// </summary>
        internal string FormatSpeedLabel(int index)
        {
            double speed = LaserSpeedUnits.ToDisplayUnit(
                InterpolateLaserTest(settings.MinSpeed, settings.MaxSpeed, rows, index),
                owner.CurrentSpeedUnitMode);
            return $"V{Math.Round(speed)}";
        }

        /// <summary>
        /// Worked example at cell size 10 without a custom gap: margin 2.2, gap 1.2, outer cut
        /// margin 2.2 when enabled, preferred label 2.8 and spacing 1.4. If the power label fits at
        /// 2.8, the label height is 2.8 and the title height is 3.248.
        /// </summary>
        internal (double Margin, double SpeedLabelWidth, double HeaderHeight, double CellGap, double OuterCutMargin,
            double TitleHeight, double LabelHeight, double Spacing, double InformationLineHeight,
            double InformationLineSpacing, double InformationBlockHeight) ComputeMetrics(double requestedCellSize)
        {
            // Cell sizes below 4 are raised to 4 before any other value is derived.
            double cellSize = Math.Max(4d, requestedCellSize);
            double margin = Math.Clamp(cellSize * 0.22, 2d, 3.2);
            double cellGap = settings.UseCustomCellGap
                ? Math.Clamp(settings.CustomCellGapMm, 0.2, 10d)
                : Math.Clamp(cellSize * 0.12, 0.8, 1.6);
            double outerCutMargin = settings.IncludeOuterCut ? Math.Clamp(cellSize * 0.22, 1.8, 3d) : 0d;
            double preferredLabelHeight = Math.Clamp(cellSize * 0.28, 1.6, 3.2);
            // Height at which the widest power label just fits the cell less the stroke width,
            // never below 1.4.
            double fittedLabelHeight = Math.Max(1.4, (cellSize - DefaultWorkspaceStrokeThickness) / widestPowerAtUnitHeight);
            double labelHeight = Math.Min(preferredLabelHeight, fittedLabelHeight);
            // The smaller of the preferred and fitted heights is also kept below cellSize - 0.5
            // and finally held within 1.4 to 3.2.
            labelHeight = Math.Clamp(Math.Min(labelHeight, Math.Max(1.4, cellSize - 0.5)), 1.4, 3.2);
            double titleHeight = Math.Clamp(labelHeight * 1.16, 2.3, 4d);
            double spacing = Math.Clamp(cellSize * 0.14, 1d, 1.6);
            // Line height is non-zero only with at least one information line, and spacing only
            // with two or more.
            double informationLineHeight = informationLines.Count > 0
                ? Math.Clamp(labelHeight * 0.82, 1.35, 2.55)
                : 0d;
            double informationLineSpacing = informationLines.Count > 1
                ? Math.Clamp(cellSize * 0.055, 0.35, 0.75)
                : 0d;
            // n lines take n heights plus n - 1 gaps: three lines of 2 with gaps of 0.5 give 7.
            double informationBlockHeight = informationLines.Count > 0
                ? informationLineHeight * informationLines.Count + informationLineSpacing * Math.Max(0, informationLines.Count - 1)
                : 0d;
            // The widest speed label scaled to the label height, plus a clamped padding of 1 to
            // 1.6.
            double speedLabelWidth = widestSpeedAtUnitHeight * labelHeight + Math.Clamp(cellSize * 0.12, 1d, 1.6);
            // The header stacks title, optional information block and the power label row, each
            // followed by one spacing.
            double headerHeight = titleHeight + spacing +
                (informationLines.Count > 0 ? informationBlockHeight + spacing : 0d) +
                labelHeight + spacing;

            return (margin, speedLabelWidth, headerHeight, cellGap, outerCutMargin, titleHeight, labelHeight,
                spacing, informationLineHeight, informationLineSpacing, informationBlockHeight);
        }

        /// <summary>
        /// Uses finalMetrics, so it must be assigned first; with the default all-zero tuple the
        /// line height passed is 0.
        /// </summary>
        internal double EstimateInformationLineWidth(string line)
        {
            return EstimatePowerSpeedSingleLineTextWidth(line, finalMetrics.InformationLineHeight);
        }
    }
}
