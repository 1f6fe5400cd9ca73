/*
 * Handles the Save click of the settings dialog: it checks every input field in a fixed order and
 * shows a warning and stops at the first one that fails. Only after all checks pass does it write
 * the values into the owner window's UI preferences and application configuration, filling in
 * defaults and clamping values read from combo box tags and sliders. It then disables the dialog's
 * buttons, shows a progress window, pushes the new settings into the running window, writes the
 * configuration to disk and closes the dialog. Small static helpers parse numbers typed with
 * either decimal separator and turn combo selections into theme and handle-size values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using OpenCvSharp;
using Window = System.Windows.Window;
using Mitania.Localization;


#nullable enable

namespace Mitania
{
    public partial class MainWindow : Window
    {
    private sealed partial class SettingsDialogState
    {
        #region Impostazioni

        /// <summary>
        /// async void because it is a WPF event handler. It has two phases: a validation phase that
        /// may return early, and a commit phase with no early returns. Every local read in the
        /// first phase is range-checked there and then reused in the second, so a rejected field
        /// leaves the preferences object untouched by this method's own assignments.
        /// </summary>
        private async void OnSaveSettingsClick(object sender, RoutedEventArgs e)
        {
            // Shortcuts are checked first. The editor builds the binding list and its own error
            // text, and that text is shown as it is. The list is only stored much later, once
            // every other field has passed.
            if (!shortcutSettingsEditor.TryBuildConfiguration(out List<ShortcutBindingConfiguration> keyboardShortcuts, out string shortcutMessage))
            {
                LocalizedMessageBox.Show(dialog, shortcutMessage, "Scorciatoie", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Commas are swapped for dots before an invariant-culture parse, so both "12,5" and
            // "12.5" give 12.5. Text that does not parse, a negative value, or anything above 1000
            // stops the save here.
            if (!double.TryParse(workspaceSafetyMarginBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double workspaceSafetyMargin) ||
                workspaceSafetyMargin < 0 || workspaceSafetyMargin > 1000)
            {
                LocalizedMessageBox.Show(dialog, "Il margine di sicurezza deve essere compreso tra 0 e 1000 mm.", "Griglia e tavolo di lavoro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The five colour fields are checked in sequence with short-circuit ||, so the first
            // invalid colour skips the rest. All five normalized strings are definitely assigned
            // only when the whole condition is false, and that is the only path that goes on to
            // store them.
            if (!TryNormalizeWorkspaceColorPreference(ReadWorkspaceColorText(workspaceMachineAreaColorBox), out string workspaceMachineAreaColor) ||
                !TryNormalizeWorkspaceColorPreference(ReadWorkspaceColorText(workspaceOutsideAreaColorBox), out string workspaceOutsideAreaColor) ||
                !TryNormalizeWorkspaceColorPreference(ReadWorkspaceColorText(workspaceMinorGridColorBox), out string workspaceMinorGridColor) ||
                !TryNormalizeWorkspaceColorPreference(ReadWorkspaceColorText(workspaceMajorGridColorBox), out string workspaceMajorGridColor) ||
                !TryNormalizeWorkspaceColorPreference(ReadWorkspaceColorText(workspaceBorderColorBox), out string workspaceBorderColor))
            {
                LocalizedMessageBox.Show(dialog, "Uno dei colori non è valido. Lascia il campo vuoto oppure usa #RRGGBB o #AARRGGBB.", "Griglia e tavolo di lavoro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The width, height and origin index are handed to the owner window, which does its
            // own checking and writes its own failure message. That message is shown unchanged.
            if (!owner.TryApplyMachineSettings(machineWidthBox.Text, machineHeightBox.Text, machineOriginBox.SelectedIndex, out string machineMessage))
            {
                LocalizedMessageBox.Show(dialog, machineMessage, "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // SelectedItem?.ToString() gives null when no baud rate is selected, and
            // int.TryParse(null) returns false. A missing selection is therefore rejected the same
            // way as a non-numeric or non-positive one.
            if (!int.TryParse(jobBaudBox.SelectedItem?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int defaultBaudRate) || defaultBaudRate <= 0)
            {
                LocalizedMessageBox.Show(dialog, "Baud default non valido.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Max S must be a positive whole number in invariant format. Decimals such as "1000.5"
            // fail NumberStyles.Integer.
            if (!int.TryParse(maxSBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int settingMaxS) || settingMaxS <= 0)
            {
                LocalizedMessageBox.Show(dialog, "Max S deve essere un numero intero maggiore di zero.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The speed unit is read once and used to parse every speed field. The same string is
            // later stored as the machine's SpeedUnitMode, so the parsed values and the saved unit
            // always agree.
            string selectedSpeedUnit = ReadSpeedUnitComboBox(settingsSpeedUnitBox);
            // Travel speed must parse in the selected unit and be strictly positive. Zero is
            // rejected.
            if (!LaserSpeedUnits.TryParseDisplaySpeed(travelSpeedBox.Text, selectedSpeedUnit, out double travel) || travel <= 0)
            {
                LocalizedMessageBox.Show(dialog, "La velocità degli spostamenti rapidi deve essere maggiore di zero.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Frame-test speed follows the same rule as travel speed.
            if (!LaserSpeedUnits.TryParseDisplaySpeed(frameSpeedBox.Text, selectedSpeedUnit, out double frame) || frame <= 0)
            {
                LocalizedMessageBox.Show(dialog, "La velocità del test cornice deve essere maggiore di zero.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The fallback of 0 makes unparsable text fail the lower bound. For example "abc"
            // becomes 0, which is below 0.1, so the warning appears. "0,5" becomes 0.5 and passes.
            double framePower = ParseInvariantDoubleOrDefault(framePowerBox.Text, 0);
            if (framePower < 0.1 || framePower > 10)
            {
                LocalizedMessageBox.Show(dialog, "La potenza del test cornice deve essere tra 0,1% e 10%.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A NaN fallback together with double.IsFinite rejects unparsable text. It also
            // rejects "Infinity" and "NaN", which the invariant parser would otherwise accept.
            double co2RasterOverscan = ParseInvariantDoubleOrDefault(co2RasterOverscanBox.Text, double.NaN);
            if (!double.IsFinite(co2RasterOverscan) || co2RasterOverscan < 0 || co2RasterOverscan > 50)
            {
                LocalizedMessageBox.Show(dialog, "Overscan raster CO2 non valido. Usa un valore tra 0 e 50 mm.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A preset DPI carried as a positive double in the selected item's Tag wins. If the
            // selection has no such tag, the custom text box is parsed, and text that does not
            // parse yields 0, which then fails the 10–1200 check.
            double importSvgDpi = svgDpiModeBox.SelectedItem is ComboBoxItem item && item.Tag is double predefinedDpi && predefinedDpi > 0
                ? predefinedDpi
                : ParseInvariantDoubleOrDefault(svgCustomDpiBox.Text, 0);
            if (importSvgDpi < 10 || importSvgDpi > 1200)
            {
                LocalizedMessageBox.Show(dialog, "La risoluzione SVG deve essere compresa tra 10 e 1200 DPI.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            // Simplification tolerance accepts either decimal separator and must lie between 0.001
            // and 5 inclusive.
            if (!double.TryParse(importSimplificationToleranceBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double importTolerance) || importTolerance < 0.001 || importTolerance > 5)
            {
                LocalizedMessageBox.Show(dialog, "La tolleranza di semplificazione deve essere compresa tra 0,001 e 5 mm.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The trimmed folder path is both the value checked and the value stored. An empty or
            // whitespace-only field is allowed and means no default folder. A non-empty path must
            // already exist as a directory.
            string exportFolder = defaultExportFolderBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(exportFolder) && !Directory.Exists(exportFolder))
            {
                LocalizedMessageBox.Show(dialog, "La cartella predefinita di esportazione non esiste.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The non-short-circuit & makes all four parses run every time. That way all four out
            // variables are definitely assigned and can be range-checked and stored below. With &&
            // the compiler would not accept using the later ones.
            bool laserTestSpeedsAreValid = LaserSpeedUnits.TryParseDisplaySpeed(laserTestMinSpeedBox.Text, selectedSpeedUnit, out double testMinSpeed) &
                                          LaserSpeedUnits.TryParseDisplaySpeed(laserTestMaxSpeedBox.Text, selectedSpeedUnit, out double testMaxSpeed) &
                                          LaserSpeedUnits.TryParseDisplaySpeed(laserTestLabelSpeedBox.Text, selectedSpeedUnit, out double testLabelSpeed) &
                                          LaserSpeedUnits.TryParseDisplaySpeed(laserTestOuterCutSpeedBox.Text, selectedSpeedUnit, out double testOuterCutSpeed);
            // All four test speeds share the 1–20000 bound. The bound is applied to the values
            // returned by the unit-aware parse, not to the raw text.
            if (!laserTestSpeedsAreValid ||
                testMinSpeed < 1.0 || testMinSpeed > 20000.0 ||
                testMaxSpeed < 1.0 || testMaxSpeed > 20000.0 ||
                testLabelSpeed < 1.0 || testLabelSpeed > 20000.0 ||
                testOuterCutSpeed < 1.0 || testOuterCutSpeed > 20000.0)
            {
                LocalizedMessageBox.Show(dialog, "Le velocità del test devono essere valide e comprese tra 1 e 20000 mm/min equivalenti.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the min/max pair is ordered. Label and outer-cut speeds have no ordering
            // relation to the sweep range.
            if (testMaxSpeed < testMinSpeed)
            {
                LocalizedMessageBox.Show(dialog, "La velocità massima del test non può essere inferiore alla velocità minima.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each of the four power fields falls back to NaN, so any one that cannot be parsed
            // fails the IsFinite test in the combined check below.
            double testMinPower = ParseInvariantDoubleOrDefault(laserTestMinPowerBox.Text, double.NaN);
            double testMaxPower = ParseInvariantDoubleOrDefault(laserTestMaxPowerBox.Text, double.NaN);
            double testLabelPower = ParseInvariantDoubleOrDefault(laserTestLabelPowerBox.Text, double.NaN);
            double testOuterCutPower = ParseInvariantDoubleOrDefault(laserTestOuterCutPowerBox.Text, double.NaN);
            // One condition covers finiteness, the 1–100 percent range for all four powers, and
            // max ≥ min for the sweep. Any single failure shows the same combined message.
            if (!double.IsFinite(testMinPower) || !double.IsFinite(testMaxPower) || !double.IsFinite(testLabelPower) ||
                !double.IsFinite(testOuterCutPower) || testMinPower < 1 || testMinPower > 100 ||
                testMaxPower < 1 || testMaxPower > 100 || testLabelPower < 1 || testLabelPower > 100 ||
                testOuterCutPower < 1 || testOuterCutPower > 100 || testMaxPower < testMinPower)
            {
                LocalizedMessageBox.Show(dialog, "Le potenze del test devono essere comprese tra 1% e 100%, con la massima non inferiore alla minima.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Columns and rows must each be whole numbers from 2 to 10. If the whole condition is
            // false, every part was evaluated, which is why testRows is definitely assigned
            // afterwards.
            if (!int.TryParse(laserTestColumnsBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int testColumns) || testColumns < 2 || testColumns > 10 ||
                !int.TryParse(laserTestRowsBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int testRows) || testRows < 2 || testRows > 10)
            {
                LocalizedMessageBox.Show(dialog, "Righe e colonne del test devono essere comprese tra 2 e 10.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The five size fields use the NaN fallback so that a blank or malformed entry fails
            // its IsFinite guard.
            double testWidth = ParseInvariantDoubleOrDefault(laserTestWidthBox.Text, double.NaN);
            double testHeight = ParseInvariantDoubleOrDefault(laserTestHeightBox.Text, double.NaN);
            double testCellSize = ParseInvariantDoubleOrDefault(laserTestCellSizeBox.Text, double.NaN);
            double testCellGap = ParseInvariantDoubleOrDefault(laserTestCellGapBox.Text, double.NaN);
            double testFillSpacing = ParseInvariantDoubleOrDefault(laserTestFillSpacingBox.Text, double.NaN);
            // Each dimension has its own range, in millimetres. Width is 40–360, height 35–360,
            // cell size 4–60, cell gap 0.2–10 and fill spacing 0.05–2. No relation between cell
            // size, gap and overall area is checked here.
            if (!double.IsFinite(testWidth) || testWidth < 40.0 || testWidth > 360.0 ||
                !double.IsFinite(testHeight) || testHeight < 35.0 || testHeight > 360.0 ||
                !double.IsFinite(testCellSize) || testCellSize < 4.0 || testCellSize > 60.0 ||
                !double.IsFinite(testCellGap) || testCellGap < 0.2 || testCellGap > 10.0 ||
                !double.IsFinite(testFillSpacing) || testFillSpacing < 0.05 || testFillSpacing > 2.0)
            {
                LocalizedMessageBox.Show(dialog, "Controlla le misure del test: area 40-360 × 35-360 mm, casella 4-60 mm, distanza 0,2-10 mm e riempimento 0,05-2 mm.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            // Sample passes and outer-cut passes are both limited to 1–20.
            if (!int.TryParse(laserTestSamplePassesBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int testSamplePasses) || testSamplePasses < 1 || testSamplePasses > 20 ||
                !int.TryParse(laserTestOuterCutPassesBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int testOuterCutPasses) || testOuterCutPasses < 1 || testOuterCutPasses > 20)
            {
                LocalizedMessageBox.Show(dialog, "I passaggi del test e del contorno devono essere compresi tra 1 e 20.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Autosave idle delay must be 1–120 whole seconds.
            if (!int.TryParse(projectRecoveryIdleBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int recoveryIdleSeconds) || recoveryIdleSeconds < 1 || recoveryIdleSeconds > 120)
            {
                LocalizedMessageBox.Show(dialog, "Il ritardo autosalvataggio deve essere compreso tra 1 e 120 secondi.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Maximum autosave interval must be 5–600 whole seconds.
            if (!int.TryParse(projectRecoveryMaximumIntervalBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int recoveryMaximumSeconds) || recoveryMaximumSeconds < 5 || recoveryMaximumSeconds > 600)
            {
                LocalizedMessageBox.Show(dialog, "L'intervallo massimo autosalvataggio deve essere compreso tra 5 e 600 secondi.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both autosave values have already passed their own ranges, and here they must also
            // be ordered. For example, idle 30 with maximum 20 is rejected, while idle 5 with
            // maximum 5 is accepted.
            if (recoveryMaximumSeconds < recoveryIdleSeconds)
            {
                LocalizedMessageBox.Show(dialog, "L'intervallo massimo non può essere inferiore al ritardo dopo inattività.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Between 1 and 20 automatic recovery copies are kept.
            if (!int.TryParse(projectRecoveryCopiesBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int recoveryCopies) || recoveryCopies < 1 || recoveryCopies > 20)
            {
                LocalizedMessageBox.Show(dialog, "Il numero di copie automatiche deve essere compreso tra 1 e 20.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Log retention is limited to 1–3650 days.
            if (!int.TryParse(diagnosticLogRetentionDaysBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int diagnosticLogRetentionDays) || diagnosticLogRetentionDays < 1 || diagnosticLogRetentionDays > 3650)
            {
                LocalizedMessageBox.Show(dialog, "La conservazione dei log deve essere compresa tra 1 e 3650 giorni.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The log folder size cap is limited to 10–10000 MB.
            if (!int.TryParse(diagnosticLogMaximumFolderMbBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int diagnosticLogMaximumFolderMb) || diagnosticLogMaximumFolderMb < 10 || diagnosticLogMaximumFolderMb > 10000)
            {
                LocalizedMessageBox.Show(dialog, "La dimensione massima dei log deve essere compresa tra 10 e 10000 MB.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Timeouts are entered in seconds and may have a fraction, using either decimal
            // separator. They are converted to milliseconds only when stored.
            if (!double.TryParse(grblResponseTimeoutSecondsBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double grblResponseTimeoutSeconds) || grblResponseTimeoutSeconds < 2 || grblResponseTimeoutSeconds > 120)
            {
                LocalizedMessageBox.Show(dialog, "Il timeout risposta GRBL deve essere compreso tra 2 e 120 secondi.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The handshake timeout has a higher floor (3 s) than the response timeout (2 s).
            if (!double.TryParse(grblHandshakeTimeoutSecondsBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double grblHandshakeTimeoutSeconds) || grblHandshakeTimeoutSeconds < 3 || grblHandshakeTimeoutSeconds > 120)
            {
                LocalizedMessageBox.Show(dialog, "Il timeout di riconoscimento macchina deve essere compreso tra 3 e 120 secondi.", "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Combo choices carry their value in the ComboBoxItem Tag. A missing selection or a
            // tag of the wrong type gives 0, which the clamp to 0–2000 further down keeps as 0.
            int undoStateLimit = (maximumUndoStatesCombo.SelectedItem as ComboBoxItem)?.Tag is int undoStates ? undoStates : 0;
            // Frame-rate tags are filtered further down: only 20, 30 and 60 are kept, and anything
            // else, including this 0 fallback, is stored as 0.
            int frameRateLimit = (workspaceFrameRateCombo.SelectedItem as ComboBoxItem)?.Tag is int frameRate ? frameRate : 0;
            // Without a valid tag the preview quality falls back to Balanced.
            WorkspaceRasterPreviewQuality rasterPreviewQuality = (rasterPreviewQualityCombo.SelectedItem as ComboBoxItem)?.Tag is WorkspaceRasterPreviewQuality previewQuality
                ? previewQuality
                : WorkspaceRasterPreviewQuality.Balanced;

            // The commit phase starts here. No line from this point returns early, so every
            // preference below is written in one pass.
            owner._uiPreferences.ShowSafetyChecklistInStartJobWindow = showSafetyChecklistCheck.IsChecked == true;
            // Each preflight rule has its own fallback mode when its combo has no usable
            // selection. The outside-area rule defaults to Block, the path and point rules to
            // Warning, and the rest to Off.
            owner._uiPreferences.PreflightOutsideMachineAreaMode = ReadLaserPreflightRuleMode(outsideAreaPreflightCombo, LaserPreflightRuleMode.Block);
            owner._uiPreferences.PreflightOpenCutPathsMode = ReadLaserPreflightRuleMode(openCutPathsPreflightCombo, LaserPreflightRuleMode.Warning);
            owner._uiPreferences.PreflightTinySegmentsMode = ReadLaserPreflightRuleMode(tinySegmentsPreflightCombo, LaserPreflightRuleMode.Warning);
            owner._uiPreferences.PreflightDuplicatePointsMode = ReadLaserPreflightRuleMode(duplicatePointsPreflightCombo, LaserPreflightRuleMode.Warning);
            owner._uiPreferences.PreflightRemovedRedundantPointsMode = ReadLaserPreflightRuleMode(redundantPointsPreflightCombo, LaserPreflightRuleMode.Warning);
            owner._uiPreferences.PreflightUnsupportedItemsMode = ReadLaserPreflightRuleMode(unsupportedItemsPreflightCombo, LaserPreflightRuleMode.Off);
            owner._uiPreferences.PreflightInvalidLayerParametersMode = ReadLaserPreflightRuleMode(invalidLayerParametersPreflightCombo, LaserPreflightRuleMode.Off);
            owner._uiPreferences.PreflightRotaryActiveMode = ReadLaserPreflightRuleMode(rotaryActivePreflightCombo, LaserPreflightRuleMode.Off);
            // The block-start flag is derived from the outside-area rule mode, not read from a
            // separate control. It is true exactly when that mode is Block.
            owner._uiPreferences.BlockStartJobIfOutsideMachineArea = owner._uiPreferences.PreflightOutsideMachineAreaMode == LaserPreflightRuleMode.Block;
            owner._uiPreferences.ProjectRecoveryEnabled = projectRecoveryEnabledCheck.IsChecked == true;
            owner._uiPreferences.ProjectRecoveryIdleSeconds = recoveryIdleSeconds;
            owner._uiPreferences.ProjectRecoveryMaximumIntervalSeconds = recoveryMaximumSeconds;
            owner._uiPreferences.ProjectRecoveryCopiesToKeep = recoveryCopies;
            owner._uiPreferences.ConfirmUnsavedChangesOnClose = confirmUnsavedChangesCheck.IsChecked == true;
            // Sliders hold percentages, so the value is divided by 100 and then clamped. For
            // example, a slider at 200 gives 2.0, which is clamped to 1.75.
            owner._uiPreferences.WorkspaceOverlayLabelScale = Math.Clamp(overlayLabelScaleSlider.Value / 100.0, 0.75, 1.75);
            owner._uiPreferences.ShowWorkspaceLabels = showWorkspaceLabelsCheck.IsChecked == true;
            owner._uiPreferences.ShowCreationLabels = showCreationLabelsCheck.IsChecked == true;
            owner._uiPreferences.ShowResizeLabels = showResizeLabelsCheck.IsChecked == true;
            owner._uiPreferences.ShowRotationAndRadiusLabels = showRotationAndRadiusLabelsCheck.IsChecked == true;
            owner._uiPreferences.ShowSnapAndCoordinateLabels = showSnapAndCoordinateLabelsCheck.IsChecked == true;
            owner._uiPreferences.ShowCadMeasurementLabels = showCadMeasurementLabelsCheck.IsChecked == true;
            owner._uiPreferences.ShowConstructionConstraintLabels = showConstructionConstraintLabelsCheck.IsChecked == true;
            owner._uiPreferences.ShowLaserPreviewLabels = showLaserPreviewLabelsCheck.IsChecked == true;
            owner._uiPreferences.ShowPinnedMeasurementLabels = showPinnedMeasurementsCheck.IsChecked == true;
            owner._uiPreferences.ShowWorkspaceGrid = showWorkspaceGridCheck.IsChecked == true;
            owner._uiPreferences.ShowWorkspaceMinorGrid = showWorkspaceMinorGridCheck.IsChecked == true;
            owner._uiPreferences.ShowWorkspaceMajorGrid = showWorkspaceMajorGridCheck.IsChecked == true;
            // The grid step comes from a double tag, with 10 mm when there is none, and is held
            // within 0.1–1000 mm. The major-grid interval uses an int tag, with 5 as the fallback
            // and a 2–100 range.
            owner._uiPreferences.WorkspaceGridStepMm = Math.Clamp((workspaceGridStepCombo.SelectedItem as ComboBoxItem)?.Tag is double workspaceGridStep ? workspaceGridStep : 10.0, 0.1, 1000.0);
            owner._uiPreferences.WorkspaceMajorGridEvery = Math.Clamp((workspaceMajorGridEveryCombo.SelectedItem as ComboBoxItem)?.Tag is int workspaceMajorGridEvery ? workspaceMajorGridEvery : 5, 2, 100);
            owner._uiPreferences.WorkspaceGridStyle = (workspaceGridStyleCombo.SelectedItem as ComboBoxItem)?.Tag is WorkspaceGridVisualStyle workspaceGridStyle
                ? workspaceGridStyle
                : WorkspaceGridVisualStyle.Lines;
            owner._uiPreferences.WorkspaceAdaptiveGridDensity = adaptiveWorkspaceGridCheck.IsChecked == true;
            // Opacities and shade intensity map slider percentages onto 0–1. For example, 35 gives
            // 0.35.
            owner._uiPreferences.WorkspaceMinorGridOpacity = Math.Clamp(minorGridOpacitySlider.Value / 100.0, 0, 1);
            owner._uiPreferences.WorkspaceMajorGridOpacity = Math.Clamp(majorGridOpacitySlider.Value / 100.0, 0, 1);
            owner._uiPreferences.LinkGridSnapToVisualGrid = linkGridSnapCheck.IsChecked == true;
            owner._uiPreferences.ShowWorkspaceMachineBorder = showWorkspaceMachineBorderCheck.IsChecked == true;
            // Border thickness is a percentage slider clamped to 0.5–4.0. A slider at 150 gives
            // 1.5.
            owner._uiPreferences.WorkspaceMachineBorderThickness = Math.Clamp(workspaceBorderThicknessSlider.Value / 100.0, 0.5, 4.0);
            owner._uiPreferences.ShadeWorkspaceOutsideArea = shadeWorkspaceOutsideAreaCheck.IsChecked == true;
            owner._uiPreferences.WorkspaceOutsideAreaShadeIntensity = Math.Clamp(outsideAreaShadeSlider.Value / 100.0, 0, 1);
            // These are the normalized colour strings produced by the earlier checks, not the raw
            // text from the boxes.
            owner._uiPreferences.WorkspaceMachineAreaColorHex = workspaceMachineAreaColor;
            owner._uiPreferences.WorkspaceOutsideAreaColorHex = workspaceOutsideAreaColor;
            owner._uiPreferences.WorkspaceMinorGridColorHex = workspaceMinorGridColor;
            owner._uiPreferences.WorkspaceMajorGridColorHex = workspaceMajorGridColor;
            owner._uiPreferences.WorkspaceBorderColorHex = workspaceBorderColor;
            owner._uiPreferences.ShowWorkspaceRulerNumbers = showWorkspaceRulerNumbersCheck.IsChecked == true;
            owner._uiPreferences.ShowWorkspaceRulerTicks = showWorkspaceRulerTicksCheck.IsChecked == true;
            owner._uiPreferences.WorkspaceRulerSides = (workspaceRulerSidesCombo.SelectedItem as ComboBoxItem)?.Tag is WorkspaceRulerSides workspaceRulerSides
                ? workspaceRulerSides
                : WorkspaceRulerSides.All;
            // Ruler text scale follows the same percent-to-factor rule, limited to 0.7–1.8.
            owner._uiPreferences.WorkspaceRulerTextScale = Math.Clamp(workspaceRulerTextScaleSlider.Value / 100.0, 0.7, 1.8);
            owner._uiPreferences.ShowWorkspaceMachineOrigin = showWorkspaceMachineOriginCheck.IsChecked == true;
            owner._uiPreferences.ShowWorkspaceMachineAxes = showWorkspaceMachineAxesCheck.IsChecked == true;
            owner._uiPreferences.ShowMachinePositionOnWorkspace = showMachinePositionOnWorkspaceCheck.IsChecked == true;
            owner._uiPreferences.ShowWorkspaceSafetyMargin = showWorkspaceSafetyMarginCheck.IsChecked == true;
            // The margin was already limited to 0–1000 by the check at the start, so this clamp
            // does not change a value that got this far.
            owner._uiPreferences.WorkspaceSafetyMarginMm = Math.Clamp(workspaceSafetyMargin, 0, 1000);
            owner._uiPreferences.MaximumUndoStates = Math.Clamp(undoStateLimit, 0, 2000);
            // The pattern match keeps only the three supported limits. For example, a tag of 45
            // becomes 0.
            owner._uiPreferences.WorkspaceFrameRateLimit = frameRateLimit is 20 or 30 or 60 ? frameRateLimit : 0;
            owner._uiPreferences.RasterPreviewQuality = rasterPreviewQuality;
            owner._uiPreferences.SimplifyCanvasDuringInteraction = simplifyCanvasDuringInteractionCheck.IsChecked == true;
            owner._uiPreferences.GraphicsCompatibilityMode = graphicsCompatibilityModeCheck.IsChecked == true;
            // The profile string from the tag is normalized before it is stored and compared.
            string selectedInterfaceResolutionProfile = NormalizeInterfaceResolutionProfile(
                (interfaceResolutionProfileCombo.SelectedItem as ComboBoxItem)?.Tag as string);
            owner._uiPreferences.InterfaceResolutionProfile = selectedInterfaceResolutionProfile;
            // Only the manual profile honours the compact checkbox. Every other profile asks the
            // owner whether that profile implies compact mode, which overrides whatever the
            // checkbox shows.
            owner._uiPreferences.CompactInterfaceMode = string.Equals(
                selectedInterfaceResolutionProfile,
                InterfaceResolutionProfileManual,
                StringComparison.Ordinal)
                ? compactInterfaceModeCheck.IsChecked == true
                : owner.ShouldUseCompactInterfaceForResolutionProfile(selectedInterfaceResolutionProfile);
            owner._uiPreferences.AutomaticDiagnosticLogCleanup = automaticLogCleanupCheck.IsChecked == true;
            owner._uiPreferences.DiagnosticLogRetentionDays = diagnosticLogRetentionDays;
            owner._uiPreferences.DiagnosticLogMaximumFolderMb = diagnosticLogMaximumFolderMb;
            owner._uiPreferences.MirrorFullGCodeStreamToUi = mirrorFullGCodeStreamCheck.IsChecked == true;
            // This relies on LinkGridSnapToVisualGrid and WorkspaceGridStepMm being assigned
            // above. When linked, the snap step copies the just-stored grid step. Otherwise it
            // comes from its own combo tag, with 10 as the fallback.
            owner._uiPreferences.GridSnapStep = owner._uiPreferences.LinkGridSnapToVisualGrid
                ? owner._uiPreferences.WorkspaceGridStepMm
                : (snapStepCombo.SelectedItem as ComboBoxItem)?.Tag is double snapStep ? snapStep : 10;
            // Snap tolerance uses a double tag, falling back to 12.
            owner._uiPreferences.SnapToleranceMm = (snapToleranceCombo.SelectedItem as ComboBoxItem)?.Tag is double snapTolerance ? snapTolerance : 12;
            // Zoom steps are stored as raw slider values in percent, not divided by 100, and are
            // limited to 5–100.
            owner._uiPreferences.ZoomInStepPercent = Math.Clamp(
                zoomInSpeedSlider.Value,
                5,
                100);
            owner._uiPreferences.ZoomOutStepPercent = Math.Clamp(
                zoomOutSpeedSlider.Value,
                5,
                100);
            owner._uiPreferences.ShowBottomZoomBar = showBottomZoomBarCheck.IsChecked == true;
            // Line thickness is a percentage slider turned into a 0.5–2.5 factor.
            owner._uiPreferences.WorkspaceLineThicknessScale = Math.Clamp(
                lineThicknessSlider.Value / 100.0,
                0.5,
                2.5);
            // Keyboard shortcuts live in the application config's Preferences rather than in
            // _uiPreferences. The owner's binding cache is invalidated right after so that it does
            // not keep serving the old bindings.
            owner._appConfig.Preferences.KeyboardShortcuts = keyboardShortcuts;
            owner.InvalidateShortcutBindingCache();
            // The keys of the toolbar checkboxes mark which items this dialog controls directly,
            // compared case-insensitively.
            HashSet<string> shortcutManagedTopToolbarItems = topToolbarVisibilityChecks.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Hidden entries from the editor that have no checkbox are kept, and every unchecked
            // checkbox is added. The list is then deduplicated ignoring case. For example, editor
            // entries {Save, Zoom} with checkboxes Zoom (checked) and Undo (unchecked) give {Save,
            // Undo}: Zoom is dropped because its checkbox decides it.
            owner._uiPreferences.HiddenTopToolbarItems = hiddenTopToolbarItemsEditor
                .Where(identifier => !shortcutManagedTopToolbarItems.Contains(identifier))
                .Concat(topToolbarVisibilityChecks.Where(pair => pair.Value.IsChecked != true).Select(pair => pair.Key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The machine section of the config is filled from the validated locals and the
            // machine controls.
            owner._appConfig.Machine.LaserType = ReadLaserTypeComboBox(settingsLaserTypeBox);
            owner._appConfig.Machine.SpeedUnitMode = selectedSpeedUnit;
            owner._appConfig.Machine.DefaultBaudRate = defaultBaudRate;
            owner._appConfig.Machine.PreferredPortName = ReadPreferredPortName(preferredPortBox);
            owner._appConfig.Machine.AutoConnectOnStartup = autoConnectMachineCheck.IsChecked == true;
            owner._appConfig.Machine.MaintainAndReconnectWhenIdle = maintainMachineConnectionCheck.IsChecked == true;
            owner._appConfig.Machine.RememberLastSelectedPort = rememberLastPortCheck.IsChecked == true;
            // Seconds are turned into whole milliseconds by rounding. For example, 2.5 s becomes
            // 2500 ms and 2.0004 s becomes 2000 ms.
            owner._appConfig.Machine.GrblResponseTimeoutMs = (int)Math.Round(grblResponseTimeoutSeconds * 1000);
            owner._appConfig.Machine.GrblHandshakeTimeoutMs = (int)Math.Round(grblHandshakeTimeoutSeconds * 1000);
            owner._appConfig.Machine.MaxSValue = settingMaxS;
            // The previous default mode is captured before it is overwritten, because the layer
            // synchronization below needs both the old and the new value.
            string previousDefaultLaserMode = NormalizeLayerLaserMode(owner._appConfig.Machine.DefaultLaserMode);
            // Index 1 means M3. Any other index, including -1 for no selection, means M4.
            owner._appConfig.Machine.DefaultLaserMode = laserModeBox.SelectedIndex == 1 ? LayerLaserModeM3 : LayerLaserModeM4;
            // Called with the old and new modes, after the new mode is stored in the config.
            owner.SynchronizeDefaultWorkspaceLayersWithMachineLaserMode(
                previousDefaultLaserMode,
                owner._appConfig.Machine.DefaultLaserMode);
            owner._appConfig.Machine.DefaultTravelSpeedMmMin = travel;
            owner._appConfig.Machine.DefaultFrameSpeedMmMin = frame;
            owner._appConfig.Machine.DefaultFramePowerPercent = framePower;
            owner._appConfig.Machine.Co2RasterOverscanMm = co2RasterOverscan;
            owner._appConfig.Machine.RequireCo2FirmwareValidation = co2FirmwareValidationCheck.IsChecked == true;
            // These two machine flags are set to fixed values here whatever the dialog shows:
            // low-power CO2 framing off and return-home-at-end on.
            owner._appConfig.Machine.AllowCo2LowPowerFrame = false;
            owner._appConfig.Machine.RequireFrameBeforeStart = requireFrameBeforeStartCheck.IsChecked == true;
            owner._appConfig.Machine.HasAirAssist = airAssistCheck.IsChecked == true;
            // Index 1 selects M7 as the air-assist command. Anything else selects M8.
            owner._appConfig.Machine.AirAssistOnCommand = airAssistCommandBox.SelectedIndex == 1 ? "M7" : "M8";
            owner._appConfig.Machine.HomeOnConnect = homeOnConnectCheck.IsChecked == true;
            owner._appConfig.Machine.ReturnHomeAtEnd = true;

            // The selected language code is normalized, so a missing tag still passes through the
            // normalizer.
            string selectedLanguage = LocalizationService.NormalizeLanguageCode(
                (languageCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            // The language is compared with the one recorded when the dialog opened, ignoring
            // case. The result only decides whether to show the restart notice after saving.
            bool languageChanged = !string.Equals(
                selectedLanguage,
                languageAtDialogOpen,
                StringComparison.OrdinalIgnoreCase);
            // Only a tag of "light" (any case) gives the light theme, and everything else gives
            // dark.
            owner._uiPreferences.Theme = ParseThemeSelection(themeCombo.SelectedItem);
            owner._uiPreferences.ShowMachinePanelInSidebar = showMachineSidebarCheck.IsChecked == true;
            owner._uiPreferences.SnapCadEnabled = snapEnabledCheck.IsChecked == true;
            owner._uiPreferences.SnapToGridByDefault = snapByDefaultCheck.IsChecked == true;
            owner._uiPreferences.SnapToNodes = snapNodesCheck.IsChecked == true;
            owner._uiPreferences.SnapToEndpoints = snapEndpointsCheck.IsChecked == true;
            owner._uiPreferences.SnapToCenters = snapCentersCheck.IsChecked == true;
            owner._uiPreferences.SnapCenterAnchor = snapCenterAnchorCheck.IsChecked == true;
            owner._uiPreferences.SnapToMidpoints = snapMidpointsCheck.IsChecked == true;
            owner._uiPreferences.SnapToEdges = snapEdgesCheck.IsChecked == true;
            owner._uiPreferences.SnapToIntersections = snapIntersectionsCheck.IsChecked == true;
            owner._uiPreferences.SelectionHandleSize = ParseHandleSizeSelection(handleSizeCombo.SelectedItem);
            // Handle distances are pixel values taken straight from their sliders. The rotation
            // and curve handles are limited to 8–200, and the corner-radius handle to 2 up to its
            // named maximum.
            owner._uiPreferences.RotationHandleDistancePixels = Math.Clamp(rotationHandleDistanceSlider.Value, 8, 200);
            owner._uiPreferences.RectangleCornerRadiusHandleDistancePixels = Math.Clamp(cornerRadiusHandleDistanceSlider.Value, 2, MaximumRectangleCornerRadiusHandleDistancePixels);
            owner._uiPreferences.CurveHandleDistancePixels = Math.Clamp(curveHandleDistanceSlider.Value, 8, 200);
            // The font-scale slider is a percentage limited to 1.0–1.2, so a slider at 90 still
            // gives 1.0.
            owner._uiPreferences.UiFontScale = Math.Clamp(
                uiFontScaleSlider.Value / 100.0,
                1.0,
                1.2);
            // The DPI already passed the 10–1200 check, so this clamp keeps it unchanged.
            owner._uiPreferences.SvgImportDpi = Math.Clamp(
                importSvgDpi,
                10,
                1200);
            // Import placement falls back to the workspace origin, and unitless DXF files fall
            // back to millimetres, when their combos have no usable tag.
            owner._uiPreferences.ImportPlacement = (importPlacementCombo.SelectedItem as ComboBoxItem)?.Tag is ImportPlacementMode importPlacement
                ? importPlacement
                : ImportPlacementMode.WorkspaceOrigin;
            owner._uiPreferences.DxfUnitlessHandling = (dxfUnitlessModeCombo.SelectedItem as ComboBoxItem)?.Tag is DxfUnitlessMode dxfUnitlessMode
                ? dxfUnitlessMode
                : DxfUnitlessMode.Millimeters;
            owner._uiPreferences.AskForDxfUnitlessUnits = askForDxfUnitlessCheck.IsChecked == true;
            owner._uiPreferences.GroupImportedVectorFiles = groupImportedVectorsCheck.IsChecked == true;
            owner._uiPreferences.SimplifyImportedPaths = simplifyImportedPathsCheck.IsChecked == true;
            // Tolerance is already inside 0.001–5 after validation, so the clamp leaves it as is.
            owner._uiPreferences.ImportSimplificationToleranceMm = Math.Clamp(importTolerance, 0.001, 5);
            // This is the trimmed path, which may be empty.
            owner._uiPreferences.DefaultExportFolder = exportFolder;
            owner._uiPreferences.RememberLastExportFormat = rememberLastExportFormatCheck.IsChecked == true;
            owner._uiPreferences.ExportOnlySelection = exportOnlySelectionCheck.IsChecked == true;
            owner._uiPreferences.ExportIncludeHiddenItems = exportIncludeHiddenCheck.IsChecked == true;
            owner._uiPreferences.ExportIncludeConstructionGeometry = exportIncludeConstructionCheck.IsChecked == true;
            // Export precision falls back to 3 decimals and is held within 0–6.
            owner._uiPreferences.ExportCoordinateDecimals = Math.Clamp(
                (exportCoordinateDecimalsCombo.SelectedItem as ComboBoxItem)?.Tag is int exportCoordinateDecimals
                    ? exportCoordinateDecimals
                    : 3,
                0, 6);
            owner._uiPreferences.OpenExportFolderWhenDone = openExportFolderCheck.IsChecked == true;
            // Recent-list sizes fall back to 10 when there is no tag. Tagged values are clamped to
            // 1 and the absolute maximum constant.
            owner._uiPreferences.MaximumRecentProjects = (maximumRecentProjectsCombo.SelectedItem as ComboBoxItem)?.Tag is int maximumRecentProjects
                ? Math.Clamp(maximumRecentProjects, 1, AbsoluteMaximumRecentEntries)
                : 10;
            owner._uiPreferences.RememberRecentImportedFiles = rememberRecentImportedFilesCheck.IsChecked == true;
            owner._uiPreferences.MaximumRecentImportedFiles = (maximumRecentImportedFilesCombo.SelectedItem as ComboBoxItem)?.Tag is int maximumRecentImportedFiles
                ? Math.Clamp(maximumRecentImportedFiles, 1, AbsoluteMaximumRecentEntries)
                : 10;
            owner._uiPreferences.RememberLastFileDialogFolders = rememberLastFileDialogFoldersCheck.IsChecked == true;
            // Favourite folders drop blank entries and case-insensitive duplicates, keeping the
            // first spelling, and are cut to the maximum count in editor order.
            owner._appConfig.FavoriteFolders = favoriteFoldersEditor
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaximumFavoriteFolders)
                .ToList();
            // This honours a clear request made earlier in the dialog session. The list is emptied
            // here rather than at the moment the request was made.
            if (clearRecentProjectsRequested)
            {
                owner._appConfig.RecentProjects.Clear();
            }

            // The imported-files list is also emptied when remembering is switched off, whether or
            // not a clear was requested.
            if (clearRecentImportedFilesRequested ||
                !owner._uiPreferences.RememberRecentImportedFiles)
            {
                owner._appConfig.RecentImportedFiles.Clear();
            }

            // Both recent lists are cut to their new limits, keeping the first entries. For
            // example, 15 recent projects with a new limit of 10 keep the first 10.
            owner._appConfig.RecentProjects = owner._appConfig.RecentProjects.Take(owner._uiPreferences.MaximumRecentProjects).ToList();
            owner._appConfig.RecentImportedFiles = owner._appConfig.RecentImportedFiles.Take(owner._uiPreferences.MaximumRecentImportedFiles).ToList();
            // The validated test values are written onto the editor's Defaults object. The
            // material description and thickness are blanked, so they are not kept as defaults.
            LaserPowerSpeedPresetConfiguration savedLaserTestDefaults = laserTestPreferencesEditor.Defaults;
            // Mode and sizing come from string tags, with "cut" and "overall" as fallbacks.
            savedLaserTestDefaults.Mode = (laserTestDefaultModeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "cut";
            savedLaserTestDefaults.SizingMode = (laserTestDefaultSizingCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "overall";
            savedLaserTestDefaults.MinSpeed = testMinSpeed;
            savedLaserTestDefaults.MaxSpeed = testMaxSpeed;
            savedLaserTestDefaults.MinPower = testMinPower;
            savedLaserTestDefaults.MaxPower = testMaxPower;
            savedLaserTestDefaults.Columns = testColumns;
            savedLaserTestDefaults.Rows = testRows;
            savedLaserTestDefaults.WidthMm = testWidth;
            savedLaserTestDefaults.HeightMm = testHeight;
            savedLaserTestDefaults.CellSizeMm = testCellSize;
            savedLaserTestDefaults.UseCustomCellGap = laserTestCustomGapCheck.IsChecked == true;
            savedLaserTestDefaults.CellGapMm = testCellGap;
            savedLaserTestDefaults.SamplePasses = testSamplePasses;
            savedLaserTestDefaults.SampleAirAssist = laserTestSampleAirAssistCheck.IsChecked == true;
            savedLaserTestDefaults.FillSpacingMm = testFillSpacing;
            savedLaserTestDefaults.LabelSpeed = testLabelSpeed;
            savedLaserTestDefaults.LabelPower = testLabelPower;
            savedLaserTestDefaults.IncludeOuterCut = laserTestOuterCutCheck.IsChecked == true;
            savedLaserTestDefaults.OuterCutSpeed = testOuterCutSpeed;
            savedLaserTestDefaults.OuterCutPower = testOuterCutPower;
            savedLaserTestDefaults.OuterCutPasses = testOuterCutPasses;
            savedLaserTestDefaults.OuterCutAirAssist = laserTestOuterCutAirAssistCheck.IsChecked == true;
            savedLaserTestDefaults.IncludeTestInformation = laserTestInformationDefaultCheck.IsChecked == true;
            savedLaserTestDefaults.IncludeMachineName = laserTestIncludeMachineCheck.IsChecked == true;
            savedLaserTestDefaults.IncludeDate = laserTestIncludeDateCheck.IsChecked == true;
            savedLaserTestDefaults.IncludeAirAssistState = laserTestIncludeAirAssistCheck.IsChecked == true;
            savedLaserTestDefaults.MaterialDescription = string.Empty;
            savedLaserTestDefaults.MaterialThickness = string.Empty;
            // The remember flag is set on the editor before Normalize runs, so normalization sees
            // the final state. The preferences then receive what Clone returns.
            laserTestPreferencesEditor.RememberLastPowerSpeedValues = laserTestRememberLastValuesCheck.IsChecked == true;
            laserTestPreferencesEditor.Normalize();
            owner._uiPreferences.LaserTests = laserTestPreferencesEditor.Clone();

            // All three buttons are disabled before the first await. Because the handler is async
            // void, this stops a second save or a cancel from starting while the apply work is
            // still running.
            Window? progressDialog = null;
            resetButton.IsEnabled = false;
            cancelButton.IsEnabled = false;
            applyButton.IsEnabled = false;

            // The finally block closes the progress window and re-enables the buttons whether the
            // apply steps finish or throw.
            try
            {
                // The progress window is parented to the settings dialog and shown without
                // blocking.
                progressDialog = owner.CreateSettingsApplyProgressDialog(dialog);
                progressDialog.Show();
                // Awaiting an empty dispatcher call at Render priority lets the queued render pass
                // run, so the progress window is drawn before the synchronous apply work below
                // takes over the UI thread.
                await owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

                // Update settings are read here, inside the try, and then normalized.
                owner._appConfig.Update.CheckForUpdatesOnStartup = checkUpdatesOnStartupCheck.IsChecked == true;
                owner._appConfig.Update.ManifestSource = GetEffectiveUpdateManifestSource(owner._appConfig.Update.ManifestSource);
                owner._appConfig.Update.Normalize();
                // Runtime refreshes come before the disk save. They push the new preferences into
                // the scene, the speed defaults for the current unit, the operation panel and the
                // material library.
                owner.ApplyUiPreferencesToScene();
                owner.ApplyMainSpeedDefaultsForCurrentUnit();
                owner.UpdateOperationPanelUI();
                owner.RefreshMaterialLibraryPanel();
                // The language is written to its own store as well as to the config.
                LanguagePreferenceStore.Save(selectedLanguage);
                owner._appConfig.Preferences.LanguageCode = selectedLanguage;
                // The language code is set both before and after capturing the current
                // configuration. Whatever that capture writes into the preferences, the code saved
                // to disk is the one chosen in the dialog.
                owner.CaptureCurrentConfigurationIntoAppConfig();

                owner._appConfig.Preferences.LanguageCode = selectedLanguage;
                owner.EnsureActiveMachineProfileStored();
                // The timestamp is in UTC and is set just before the config is written, so it
                // marks this save.
                owner._appConfig.LastUpdatedUtc = DateTime.UtcNow;
                // The save comes after every config field above has been assigned. The steps after
                // it are not part of what is written here.
                owner.SaveAppConfigurationToDisk();
                // The context-menu distance is normalized from its slider, stored on the owner and
                // saved through a separate call, apart from the main config file.
                owner._workspaceContextMenuPointerDistancePixels = NormalizeWorkspaceContextMenuPointerDistance(workspaceContextMenuDistanceSlider.Value);
                owner.SaveWorkspaceContextMenuPointerDistance();
                // These steps re-apply runtime state that depends on the saved machine settings:
                // extended preferences, connection behaviour, homing, the frame guide power shown
                // in the UI and the job panel.
                owner.ApplyExtendedRuntimePreferences();
                owner.ApplyMachineConnectionRuntimePreferences();
                owner.AutomaticHomingConfigurationChanged();
                owner.ApplyConfiguredMainFrameGuideLaserPowerToUi();
                owner.RefreshMainLaserJobPanel();
                owner.UpdateStatus(Loc.T("Impostazioni aggiornate."));
                // Setting DialogResult closes a dialog that was shown with ShowDialog. The finally
                // block still runs afterwards.
                dialog.DialogResult = true;

                // The restart notice is parented to the owner window, because the settings dialog
                // has already been given its result and is closing.
                if (languageChanged)
                {
                    LocalizedMessageBox.Show(
                        owner,
                        Loc.T("La lingua verrà applicata completamente al prossimo avvio di Vectorforge."),
                        Loc.T("Lingua dell'interfaccia"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            finally
            {
                progressDialog?.Close();
                resetButton.IsEnabled = true;
                cancelButton.IsEnabled = true;
                applyButton.IsEnabled = true;
            }
        }

        // The colour editors keep the canonical value in Tag; Text is only for display.
        private static string ReadWorkspaceColorText(TextBox colorBox) => colorBox.Tag as string ?? colorBox.Text;

        /// <summary>
        /// A null text skips Replace, and double.TryParse(null) returns false, so the fallback is
        /// returned. Commas are turned into dots first, so "1,5" gives 1.5. Mixed forms such as
        /// "1.234,5" become "1.234.5", fail to parse and return the fallback.
        /// </summary>
        private static double ParseInvariantDoubleOrDefault(string? text, double fallback) =>
            double.TryParse(text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;

        /// <summary>
        /// Needs a ComboBoxItem whose Tag is the string "light", compared ignoring case. A null
        /// item, any other item type or any other tag gives the dark theme.
        /// </summary>
        private static ThemeMode ParseThemeSelection(object? selectedItem) =>
            selectedItem is ComboBoxItem { Tag: string tag } && string.Equals(tag, "light", StringComparison.OrdinalIgnoreCase) ? ThemeMode.Light : ThemeMode.Dark;

        /// <summary>
        /// Tags are matched exactly and with case, so "Compact" would fall through. Anything that
        /// is not "compact" or "large", including a null item or tag, gives the normal size.
        /// </summary>
        private static SelectionHandleSizeMode ParseHandleSizeSelection(object? selectedItem) => (selectedItem as ComboBoxItem)?.Tag as string switch
        {
            "compact" => SelectionHandleSizeMode.Compact,
            "large" => SelectionHandleSizeMode.Large,
            _ => SelectionHandleSizeMode.Normal
        };

        #endregion
    }
    }
}
