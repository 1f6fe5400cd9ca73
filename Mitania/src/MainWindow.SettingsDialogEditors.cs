/*
 * Settings-dialog editors that keep a group of controls consistent with one another. They cover
 * colour pickers with a preview swatch, enable rules for dependent fields, speed-unit switching,
 * serial-port status and an editable favourite-folder list. Colour boxes are registered in
 * workspaceColorEditors by CreateColorEditor, and each box's Tag holds its canonical value, which
 * every later read and write goes through. The updatingSettingsSpeedUnit flag stops unit changes
 * made in code from re-entering the unit handlers. Folder and laser-test edits touch only editing
 * copies (favoriteFoldersEditor, laserTestPreferencesEditor), and the status texts say they take
 * effect on Apply.
 */
using Microsoft.Win32;
using System;
using System.Data;  // necessario per DataTable del costruttore fori e tagli guida
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using WpfImage = System.Windows.Controls.Image;
using System.Windows.Shapes;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace Mitania
{
    public partial class MainWindow : Window
    {
    private sealed partial class SettingsDialogState
    {
        /// <summary>
        /// Works only for boxes registered by CreateColorEditor. Any input that fails normalization
        /// or normalizes to blank text becomes the empty string, which means the automatic theme
        /// colour. Tag keeps the canonical value, and Text shows either that value or the localized
        /// automatic label, so code reading the colour back must use Tag.
        /// </summary>
        internal void SetEditorColor(TextBox colorBox, string? requestedValue)
        {
            // With no registered swatch there is nothing to keep in sync, so Tag, Text and ToolTip
            // are also left untouched.
            if (!workspaceColorEditors.TryGetValue(colorBox, out var visual)) return;

            bool success = TryNormalizeWorkspaceColorPreference(requestedValue, out string? normalized);
            string value = success && !string.IsNullOrWhiteSpace(normalized)
                ? normalized
                : string.Empty;
            // GetSelectedColorTarget parses this Tag value, never the displayed Text.
            colorBox.Tag = value;
            colorBox.Text = string.IsNullOrEmpty(value) ? Loc.K("UI.Automatic") : value;
            colorBox.ToolTip = string.IsNullOrEmpty(value)
                ? "Colore automatico del tema attivo."
                : "Colore personalizzato " + value + ".";

            // The automatic case shows the brush that was passed to CreateColorEditor for this
            // box.
            if (string.IsNullOrEmpty(value))
            {
                visual.Preview.Background = visual.AutomaticBrush;
                visual.Preview.ToolTip = Loc.T("Anteprima del colore automatico del tema.");
                return;
            }

            // A value that survived normalization can still be rejected by the WPF colour
            // converter.
            try
            {
                WpfColor color = (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(value)!;
                visual.Preview.Background = new SolidColorBrush(color);
                visual.Preview.ToolTip = Loc.F(
                    "Direct.022",
                    $"Anteprima {value}.");
            }
            catch
            {
                // On a converter failure the box falls back to automatic, so that Tag, Text and
                // the preview all agree again.
                colorBox.Tag = string.Empty;
                colorBox.Text = Loc.T("Automatico");
                visual.Preview.Background = visual.AutomaticBrush;
                visual.Preview.ToolTip = Loc.T("Anteprima del colore automatico del tema.");
            }
        }
        // The picker starts from the box's canonical colour, or from the fallback when it is automatic.
        private static WpfColor GetSelectedColorTarget(TextBox colorBox, WpfColor fallback)
        {
            try
            {
                // Tag is parsed rather than Text, because Text may hold the localized automatic
                // label. A blank Tag, a non-string Tag or a FormatException from the converter all
                // return the fallback; other exception types are not caught here.
                return colorBox.Tag is string hex && !string.IsNullOrWhiteSpace(hex)
                    ? (WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(hex)!
                    : fallback;
            }
            catch (FormatException)
            {
                return fallback;
            }
        }

        // Returns the opaque colour chosen in the system colour dialog, or null when it is cancelled.
        private static WpfColor? PickColor(WpfColor initial)
        {
            // The WinForms dialog works with System.Drawing colours, so only R, G and B of the
            // starting colour are passed and alpha is dropped. The dialog opens with the
            // custom-colour panel expanded and is disposed when the method returns.
            using var colorDialog = new System.Windows.Forms.ColorDialog
            {
                AllowFullOpen = true,
                FullOpen = true,
                SolidColorOnly = true,
                Color = System.Drawing.Color.FromArgb(initial.R, initial.G, initial.B)
            };
            // Any result other than OK, including closing the dialog, returns null so the caller
            // leaves the box unchanged.
            if (colorDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return null;
            // FromRgb always produces alpha 255, so every picked colour is opaque.
            return WpfColor.FromRgb(colorDialog.Color.R, colorDialog.Color.G, colorDialog.Color.B);
        }
        /// <summary>
        /// Builds a four-column row: swatch, the text box (which takes the remaining width), a
        /// choose button and an automatic button. The box is made read-only, so its value changes
        /// only through these two buttons, and both go through SetEditorColor.
        /// </summary>
        private Grid CreateColorEditor(TextBox colorBox, WpfBrush automaticBrush)
        {
            colorBox.IsReadOnly = true;
            colorBox.IsReadOnlyCaretVisible = false;
            colorBox.MinWidth = 82;
            colorBox.Margin = new Thickness(6, 0, 6, 0);
            colorBox.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;

            var preview = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(4),
                BorderBrush = inputBorder,
                BorderThickness = new Thickness(1),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Button openButton = CreateButton("Scegli", false);
            openButton.Height = 32;
            openButton.MinWidth = 62;
            openButton.Margin = new Thickness(0, 0, 6, 0);
            openButton.Padding = new Thickness(8, 0, 8, 0);
            Button resetButton = CreateButton("Auto", false);
            resetButton.Height = 32;
            resetButton.MinWidth = 50;
            resetButton.Margin = new Thickness(0);
            resetButton.Padding = new Thickness(8, 0, 8, 0);
            resetButton.ToolTip = Loc.T("Ripristina il colore automatico del tema.");

            var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(preview);
            Grid.SetColumn(colorBox, 1);
            row.Children.Add(colorBox);
            Grid.SetColumn(openButton, 2);
            row.Children.Add(openButton);
            Grid.SetColumn(resetButton, 3);
            row.Children.Add(resetButton);

            // Registration has to come before the SetEditorColor call, which returns early for
            // unknown boxes. Any text already in the box is then run through the same
            // normalization, so a valid colour shows its swatch and anything else shows automatic.
            workspaceColorEditors[colorBox] = (preview, automaticBrush);
            SetEditorColor(colorBox, colorBox.Text);
            openButton.Click += (_, _) =>
            {
                // The picker starts from the box's current colour; an automatic box starts from a
                // fixed fallback colour.
                var color = PickColor(GetSelectedColorTarget(colorBox, WpfColor.FromRgb(0x2F, 0x71, 0xD9)));
                if (color == null) return;

                // The picked colour is turned into hex and passed back through SetEditorColor, so
                // it is normalized like any other input.
                string hex = ColorToHex(color.Value);
                SetEditorColor(colorBox, hex);
                // Focusing is wrapped so that a failure cannot escape the click handler.
                try { colorBox.Focus(); } catch { }
            };
            resetButton.Click += (_, _) =>
            {
                // An empty request selects the automatic theme colour.
                SetEditorColor(colorBox, string.Empty);
                try { colorBox.Focus(); } catch { }
            };

            return row;
        }
        private void WorkspaceTextScaleSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // The label shows the slider value rounded to a whole percent; for example, 112.6
            // shows as "113%".
            workspaceRulerTextScaleValueText.Text = $"{Math.Round(workspaceRulerTextScaleSlider.Value)}%";
        }
        /// <summary>
        /// The profile comes from the selected item's Tag. No selection or a non-string Tag falls
        /// back to the automatic profile before normalization. Only the manual profile lets the
        /// user toggle the compact checkbox. Every other profile overwrites the checkbox with the
        /// owner's computed choice, and the result line always reflects the checkbox as it stands
        /// afterwards.
        /// </summary>
        private void RefreshInterfaceResolutionEditorState()
        {
            string profile = (interfaceResolutionProfileCombo.SelectedItem as ComboBoxItem)?.Tag as string
                             ?? InterfaceResolutionProfileAuto;
            profile = NormalizeInterfaceResolutionProfile(profile);
            bool manual = string.Equals(profile, InterfaceResolutionProfileManual, StringComparison.Ordinal);
            compactInterfaceModeCheck.IsEnabled = manual;
            if (!manual)
                compactInterfaceModeCheck.IsChecked =
                    owner.ShouldUseCompactInterfaceForResolutionProfile(profile);
            interfaceResolutionResultText.Text = compactInterfaceModeCheck.IsChecked == true
                ? "Risultato: modalità compatta attiva."
                : "Risultato: modalità normale attiva.";
        }
        private void ResolutionProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshInterfaceResolutionEditorState();
        }
        /// <summary>
        /// The compact checkbox's checked and unchecked events both rerun the same refresh, so the
        /// result line follows either change.
        /// </summary>
        private void CompactInterfaceModePreferenceChanged(object sender, RoutedEventArgs e)
        {
            RefreshInterfaceResolutionEditorState();
        }
        private void CompactInterfaceModePreferenceUnchecked(object sender, RoutedEventArgs e)
        {
            RefreshInterfaceResolutionEditorState();
        }
        private void RefreshCurrentWindowsResolutionButton_Click(object sender, RoutedEventArgs e)
        {
            currentWindowsResolutionText.Text = owner.BuildCurrentWindowsResolutionText();
            // Selecting index 0 raises no selection change if it was already selected, so the
            // explicit refresh after it still updates the result in that case.
            interfaceResolutionProfileCombo.SelectedIndex = 0;
            RefreshInterfaceResolutionEditorState();
        }
        /// <summary>
        /// Three separate groups are handled: the cell-gap box follows the custom-gap check, the
        /// outer-cut fields follow the outer-cut check, and the extra information options follow
        /// the default-information check. Only the gap box also swaps to the disabled colours; the
        /// other controls just toggle IsEnabled.
        /// </summary>
        private void UpdateLaserTestSideControlState()
        {
            bool customGap = laserTestCustomGapCheck.IsChecked == true;
            laserTestCellGapBox.IsEnabled = customGap;
            laserTestCellGapBox.Background = customGap ? inputBackground : disabledInputBackground;
            laserTestCellGapBox.Foreground = customGap ? inputForeground : disabledInputForeground;

            bool outerCut = laserTestOuterCutCheck.IsChecked == true;
            foreach (Control control in new Control[]
            {
                laserTestOuterCutSpeedBox,
                laserTestOuterCutPowerBox,
                laserTestOuterCutPassesBox,
                laserTestOuterCutAirAssistCheck
            })
            {
                control.IsEnabled = outerCut;
            }

            bool defaultInformation = laserTestInformationDefaultCheck.IsChecked == true;
            laserTestIncludeMachineCheck.IsEnabled = defaultInformation;
            laserTestIncludeDateCheck.IsEnabled = defaultInformation;
            laserTestIncludeAirAssistCheck.IsEnabled = defaultInformation;
        }
        /// <summary>
        /// Each checked and unchecked handler below reapplies the whole state, so the result does
        /// not depend on which event fired or in what order.
        /// </summary>
        private void LaserTestSideControl_Changed(object sender, RoutedEventArgs e)
        {
            UpdateLaserTestSideControlState();
        }
        private void LaserTestSideControl_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateLaserTestSideControlState();
        }
        private void LaserTestOuterCut_Checked(object sender, RoutedEventArgs e)
        {
            UpdateLaserTestSideControlState();
        }
        private void LaserTestOuterCut_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateLaserTestSideControlState();
        }
        private void LaserTestInformationDefault_Checked(object sender, RoutedEventArgs e)
        {
            UpdateLaserTestSideControlState();
        }
        private void LaserTestInformationDefault_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateLaserTestSideControlState();
        }
        /// <summary>
        /// The current unit is the one recorded in the combo's Tag (mm/min when unset), and the
        /// target is normalized first. The method returns early only when both the Tag and the
        /// combo selection already match the target, so a selection that has drifted is still
        /// brought back in line.
        /// </summary>
        private void ApplyPreferredSpeedUnitForEditor(string requestedMode, bool convertExistingValues)
        {
            string currentUnit = settingsSpeedUnitBox.Tag as string ?? "mm/min";
            string targetUnit = LaserSpeedUnits.NormalizeSpeedUnitMode(requestedMode);
            if (currentUnit == targetUnit && IsSpeedUnitComboBoxSelectionMode(settingsSpeedUnitBox, targetUnit))
                return;

            // The flag is set while the combo is changed in code, so the SelectionChanged handlers
            // skip their own conversion. Without it, the values could be converted a second time;
            // the finally block clears the flag even if a conversion throws.
            updatingSettingsSpeedUnit = true;
            try
            {
                // The six speed boxes are rewritten from the old unit to the new one, so that, for
                // example, 10 mm/s and 600 mm/min describe the same speed. The Tag is updated only
                // after this, because it records which unit the boxes are written in.
                if (convertExistingValues)
                {
                    ConvertSpeedTextBoxUnit(travelSpeedBox, currentUnit, targetUnit);
                    ConvertSpeedTextBoxUnit(frameSpeedBox, currentUnit, targetUnit);
                    ConvertSpeedTextBoxUnit(laserTestMinSpeedBox, currentUnit, targetUnit);
                    ConvertSpeedTextBoxUnit(laserTestMaxSpeedBox, currentUnit, targetUnit);
                    ConvertSpeedTextBoxUnit(laserTestLabelSpeedBox, currentUnit, targetUnit);
                    ConvertSpeedTextBoxUnit(laserTestOuterCutSpeedBox, currentUnit, targetUnit);
                }
                SelectSpeedUnitComboBox(settingsSpeedUnitBox, targetUnit);
                settingsSpeedUnitBox.Tag = targetUnit;
                // The hint tells the user which unit the speed fields are now shown in.
                settingsSpeedUnitHint.Text = LaserSpeedUnits.IsMmSec(targetUnit)
                    ? "Velocità mostrate in mm/s. Vectorforge convertirà i valori in mm/min quando genera F per GRBL."
                    : "Velocità mostrate in mm/min, formato nativo del feedrate F di GRBL.";
            }
            finally
            {
                updatingSettingsSpeedUnit = false;
            }
        }

        private void SettingsSpeedUnitCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes raised while ApplyPreferredSpeedUnitForEditor is running are ignored, so the
            // entered values are converted only once.
            if (updatingSettingsSpeedUnit) return;
            ApplyPreferredSpeedUnitForEditor(ReadSpeedUnitComboBox(settingsSpeedUnitBox), convertExistingValues: true);
        }
        private void SettingsLaserTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new laser type switches the fields to that type's preferred unit and converts the
            // values already entered. This is skipped during a unit update made in code, but the
            // CO2 refresh below runs in both cases.
            if (!updatingSettingsSpeedUnit)
            {
                string preferredUnit = LaserSpeedUnits.GetPreferredSpeedUnitForLaserType(ReadLaserTypeComboBox(settingsLaserTypeBox));
                ApplyPreferredSpeedUnitForEditor(preferredUnit, convertExistingValues: true);
            }
            RefreshCo2PreferencesEditorState();
        }
        /// <summary>
        /// For a CO2 laser, raster overscan and firmware validation become editable and frame power
        /// is disabled; for other types it is the reverse. The low-power frame check is unchecked
        /// on every call, including each laser-type change.
        /// </summary>
        private void RefreshCo2PreferencesEditorState()
        {
            bool co2 = LaserSpeedUnits.IsCo2(ReadLaserTypeComboBox(settingsLaserTypeBox));
            co2RasterOverscanBox.IsEnabled = co2;
            co2FirmwareValidationCheck.IsEnabled = co2;
            framePowerBox.IsEnabled = !co2;
            co2LowPowerFrameCheck.IsChecked = false;
        }
        /// <summary>
        /// The air-assist command box is enabled while the check is on and disabled when it is
        /// unchecked.
        /// </summary>
        private void AirAssistCheck_Changed(object sender, RoutedEventArgs e) =>
            airAssistCommandBox.IsEnabled = true;
        private void AirAssistCheck_Unchecked(object sender, RoutedEventArgs e) =>
            airAssistCommandBox.IsEnabled = false;
        private void UpdateSvgCustomDpiEditorState()
        {
            // The custom DPI box is editable only while the third entry (index 2) of the DPI mode
            // combo is selected.
            bool custom = svgDpiModeBox.SelectedIndex == 2;
            svgCustomDpiBox.IsEnabled = custom;
            svgCustomDpiBox.Background = custom ? inputBackground : disabledInputBackground;
            svgCustomDpiBox.Foreground = custom ? inputForeground : disabledInputForeground;
        }
        private void SvgDpiModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            UpdateSvgCustomDpiEditorState();
        private void UpdateImportSimplificationEditorState()
        {
            // The tolerance box is editable, and drawn with the normal input colours, only while
            // path simplification is checked.
            bool enabled = simplifyImportedPathsCheck.IsChecked == true;
            importSimplificationToleranceBox.IsEnabled = enabled;
            importSimplificationToleranceBox.Background = enabled ? inputBackground : disabledInputBackground;
            importSimplificationToleranceBox.Foreground = enabled ? inputForeground : disabledInputForeground;
        }
        private void SimplifyImportedPathsCheck_Changed(object sender, RoutedEventArgs e) =>
            UpdateImportSimplificationEditorState();
        private void SimplifyImportedPathsCheck_Unchecked(object sender, RoutedEventArgs e) =>
            UpdateImportSimplificationEditorState();
        private void BrowseExportFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog folderDialog = new OpenFolderDialog
            {
                Title = Loc.T("Cartella predefinita per le esportazioni"),
                Multiselect = false
            };
            // The folder text changes only when the dialog returns true; cancelling leaves it as
            // it was.
            if (folderDialog.ShowDialog(dialog) == true) defaultExportFolderBox.Text = folderDialog.FolderName;
        }
        private void RestoreSafetyDefaults_Click(object sender, RoutedEventArgs e)
        {
            // Resets only the eight preflight combos in the editor: one rule blocks, four warn and
            // three are turned off.
            SelectLaserPreflightRuleMode(outsideAreaPreflightCombo, LaserPreflightRuleMode.Block);
            SelectLaserPreflightRuleMode(openCutPathsPreflightCombo, LaserPreflightRuleMode.Warning);
            SelectLaserPreflightRuleMode(tinySegmentsPreflightCombo, LaserPreflightRuleMode.Warning);
            SelectLaserPreflightRuleMode(duplicatePointsPreflightCombo, LaserPreflightRuleMode.Warning);
            SelectLaserPreflightRuleMode(redundantPointsPreflightCombo, LaserPreflightRuleMode.Warning);
            SelectLaserPreflightRuleMode(unsupportedItemsPreflightCombo, LaserPreflightRuleMode.Off);
            SelectLaserPreflightRuleMode(invalidLayerParametersPreflightCombo, LaserPreflightRuleMode.Off);
            SelectLaserPreflightRuleMode(rotaryActivePreflightCombo, LaserPreflightRuleMode.Off);
        }
        /// <summary>
        /// Puts the localized label in column 0 and the editor in column 1 of the given row of
        /// machineGrid. Unlike AddImportPreferenceRow, it adds no RowDefinition, so the row needs
        /// to exist already.
        /// </summary>
        private void AddMachinePathRowPreference(
            int row,
            string label,
            UIElement editor)
        {
            var title = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = subtleForeground,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 8, 10, 0)
            };
            Grid.SetRow(title, row);
            machineGrid.Children.Add(title);

            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, 1);
            machineGrid.Children.Add(editor);
        }
        private void UpdateUsbSerialDriverStatus()
        {
            try
            {
                // Blank names are dropped, duplicates that differ only in case are merged, and the
                // rest are sorted by ordinal comparison ignoring case. For example, "COM3",
                // "COM10" and "com3" are shown as "COM10, COM3", because '1' sorts before '3'.
                string[] ports = System.IO.Ports.SerialPort.GetPortNames()
                    .Where(port => !string.IsNullOrWhiteSpace(port))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(port => port, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // With no ports found, the status explains what to install and reconnect;
                // otherwise it lists the ports joined by commas.
                usbSerialDriverStatusText.Text = ports.Length == 0
                    ? Loc.T("Nessuna porta COM rilevata. Se il laser usa un chip CH340/CH341, installa il driver ufficiale e ricollega il cavo USB.")
                    : Loc.F("Porte COM rilevate: {0}", string.Join(", ", ports));
            }
            catch (Exception exception)
            {
                usbSerialDriverStatusText.Text = Loc.F("Non è stato possibile leggere le porte COM: {0}", exception.Message);
            }
        }
        private void RefreshSerialPorts_Click(object sender, RoutedEventArgs e)
        {
            // The port list is rebuilt while keeping the currently chosen port name, and then the
            // driver status is refreshed.
            PopulatePreferredPortComboBox(preferredPortBox, ReadPreferredPortName(preferredPortBox));
            UpdateUsbSerialDriverStatus();
        }
        private void OpenUsbSerialDriverPage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shell execution opens the driver download page in the default browser. If it
                // fails, a warning box is shown over the settings dialog instead of throwing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.wch-ic.com/downloads/CH341SER_EXE.html",
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                Localization.LocalizedMessageBox.Show(
                    dialog,
                    Loc.F("Non è stato possibile aprire la pagina del driver ufficiale.\n\n{0}", exception.Message),
                    Loc.T("Driver USB seriale"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        private void OpenDeviceManager_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Device Manager is opened through its shell association, and any failure is
                // reported the same way as above.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "devmgmt.msc",
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                Localization.LocalizedMessageBox.Show(
                    dialog,
                    Loc.F("Non è stato possibile aprire Gestione dispositivi.\n\n{0}", exception.Message),
                    Loc.T("Driver USB seriale"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Each call adds one Auto-height row to importGrid before placing the label and editor.
        /// Calling it with rows 0, 1, 2 and so on in order therefore gives each pair its own new
        /// row.
        /// </summary>
        private void AddImportPreferenceRow(int row, string label, UIElement editor)
        {
            importGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var title = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = subtleForeground,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 8, 10, 0)
            };
            Grid.SetRow(title, row);
            importGrid.Children.Add(title);

            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, 1);
            importGrid.Children.Add(editor);
        }
        private void ClearRememberedLaserTest_Click(object sender, RoutedEventArgs e)
        {
            // Only the editing copy is cleared. The button is disabled because nothing is left to
            // clear, and the status line says the change is still pending.
            laserTestPreferencesEditor.LastPowerSpeedValues = null;
            clearRememberedLaserTestButton.IsEnabled = false;
            owner.UpdateStatus("Ultimi valori del test eliminati dalle preferenze in modifica.");
        }
        /// <summary>
        /// Same layout pattern for any grid passed in: a new Auto row, the label in column 0 and
        /// the editor in column 1, with a wider label gap.
        /// </summary>
        private void AddProjectRecoveryRow(Grid grid, int row, string label, UIElement editor)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var title = new TextBlock
            {
                Text = Loc.T(label),
                Foreground = subtleForeground,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 8, 12, 0)
            };
            Grid.SetRow(title, row);
            grid.Children.Add(title);

            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, 1);
            grid.Children.Add(editor);
        }
        private void OpenRecoveryFolder_Click(object sender, RoutedEventArgs e)
        {
            owner.OpenProjectRecoverySettingsFolder(owner);
        }
        private void UpdateProjectRecoveryEditorState()
        {
            // The idle, maximum-interval and copies boxes are editable only while recovery is
            // enabled.
            bool enabled = projectRecoveryEnabledCheck.IsChecked == true;
            projectRecoveryIdleBox.IsEnabled = enabled;
            projectRecoveryMaximumIntervalBox.IsEnabled = enabled;
            projectRecoveryCopiesBox.IsEnabled = enabled;
        }
        private void ProjectRecovery_Changed(object sender, RoutedEventArgs e) => UpdateProjectRecoveryEditorState();
        private void ProjectRecovery_Unchecked(object sender, RoutedEventArgs e) => UpdateProjectRecoveryEditorState();
        private void UpdateWorkspaceLabelCategoryState()
        {
            // The category panel is dimmed to 0.55 opacity and disabled while labels are hidden.
            // Pinned measurements additionally need the CAD measurement labels check to be on.
            bool enabled = showWorkspaceLabelsCheck.IsChecked == true;
            labelCategoriesPanel.IsEnabled = enabled;
            labelCategoriesPanel.Opacity = enabled ? 1 : 0.55;
            showPinnedMeasurementsCheck.IsEnabled = enabled && showCadMeasurementLabelsCheck.IsChecked == true;
        }
        private void WorkspaceLabels_Changed(object sender, RoutedEventArgs e) => UpdateWorkspaceLabelCategoryState();
        private void WorkspaceLabels_Unchecked(object sender, RoutedEventArgs e) => UpdateWorkspaceLabelCategoryState();
        private void CadMeasurementLabels_Checked(object sender, RoutedEventArgs e) => UpdateWorkspaceLabelCategoryState();
        private void CadMeasurementLabels_Unchecked(object sender, RoutedEventArgs e) => UpdateWorkspaceLabelCategoryState();
        private TextBlock CreateSectionTitle(string text)
        {
            return new TextBlock
            {
                Text = Loc.T(text),
                Foreground = primaryForeground,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 8)
            };
        }
        /// <summary>
        /// When grid and snap are linked, the snap combo is disabled and made to follow the grid
        /// step. When they are unlinked, or the grid selection's Tag is not a double, the snap
        /// combo is left as it is.
        /// </summary>
        private void SyncSnapStepWithWorkspaceGrid()
        {
            bool linked = linkGridSnapCheck.IsChecked == true;
            snapStepCombo.IsEnabled = !linked;
            if (!linked || (workspaceGridStepCombo.SelectedItem as ComboBoxItem)?.Tag is not double gridStep)
                return;

            for (int index = 0; index < snapStepCombo.Items.Count; index++)
            {
                // Steps are compared with a 0.0001 tolerance, so a grid step of 2.5 matches an
                // existing 2.5 snap entry even with floating-point noise.
                if ((snapStepCombo.Items[index] as ComboBoxItem)?.Tag is double step &&
                    Math.Abs(step - gridStep) < 0.0001)
                {
                    snapStepCombo.SelectedIndex = index;
                    return;
                }
            }

            // If no snap entry matches, one is added, labelled with Fmt of the step plus " mm",
            // and selected. On later calls that entry matches, so the same step is not added
            // twice.
            snapStepCombo.Items.Add(CreateComboItem(Fmt(gridStep) + " mm", gridStep));
            snapStepCombo.SelectedIndex = snapStepCombo.Items.Count - 1;
        }
        /// <summary>
        /// The minor and major opacity sliders need the grid shown as well as their own check. The
        /// border, outside-shade and safety-margin controls depend only on their own checks. Ruler
        /// sides are editable if either numbers or ticks are shown, and the text scale only when
        /// numbers are shown. The snap sync runs last, so a change of grid step also reaches the
        /// snap combo.
        /// </summary>
        private void UpdateWorkspaceGridEditorState()
        {
            bool gridVisible = showWorkspaceGridCheck.IsChecked == true;
            workspaceGridOptionsPanel.IsEnabled = gridVisible;
            workspaceGridOptionsPanel.Opacity = gridVisible ? 1 : 0.55;
            minorGridOpacitySlider.IsEnabled = gridVisible && showWorkspaceMinorGridCheck.IsChecked == true;
            majorGridOpacitySlider.IsEnabled = gridVisible && showWorkspaceMajorGridCheck.IsChecked == true;
            workspaceBorderThicknessSlider.IsEnabled = showWorkspaceMachineBorderCheck.IsChecked == true;
            outsideAreaShadeSlider.IsEnabled = shadeWorkspaceOutsideAreaCheck.IsChecked == true;
            bool rulerVisible = showWorkspaceRulerNumbersCheck.IsChecked == true || showWorkspaceRulerTicksCheck.IsChecked == true;
            workspaceRulerSidesCombo.IsEnabled = rulerVisible;
            workspaceRulerTextScaleSlider.IsEnabled = showWorkspaceRulerNumbersCheck.IsChecked == true;
            workspaceSafetyMarginBox.IsEnabled = showWorkspaceSafetyMarginCheck.IsChecked == true;
            SyncSnapStepWithWorkspaceGrid();
        }
        private void WorkspaceGridOption_Checked(object sender, RoutedEventArgs e) => UpdateWorkspaceGridEditorState();
        private void WorkspaceGridOption_Unchecked(object sender, RoutedEventArgs e) => UpdateWorkspaceGridEditorState();
        private void WorkspaceGridOption_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateWorkspaceGridEditorState();
        /// <summary>
        /// Rebuilds the list in the order of favoriteFoldersEditor. Each item's Tag keeps the path
        /// that the remove handler reads.
        /// </summary>
        private void PopulateFavoriteFoldersEditor()
        {
            favoriteFoldersList.Items.Clear();
            foreach (string folder in favoriteFoldersEditor)
            {
                favoriteFoldersList.Items.Add(new ListBoxItem
                {
                    Content = folder,
                    ToolTip = folder,
                    Foreground = inputForeground,
                    Background = inputBackground,
                    Tag = folder
                });
            }
        }
        private void AddFavoriteFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog chooser = new()
            {
                Title = Loc.T("Aggiungi cartella preferita"),
                Multiselect = false
            };
            // A cancelled dialog or a blank folder name adds nothing.
            if (chooser.ShowDialog(dialog) != true || string.IsNullOrWhiteSpace(chooser.FolderName))
                return;

            try
            {
                // GetFullPath may throw on a bad path, and the catch below shows that as a
                // warning.
                string path = System.IO.Path.GetFullPath(chooser.FolderName);
                // Any existing copy of the path, compared ignoring case, is removed first, the
                // path is put at the front and the list is cut to MaximumFavoriteFolders. For
                // example, with a limit of 3, [A, B, C] plus B gives [B, A, C], and [A, B, C] plus
                // D gives [D, A, B].
                favoriteFoldersEditor.RemoveAll(candidate =>
                    string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase));
                favoriteFoldersEditor.Insert(0, path);
                favoriteFoldersEditor = favoriteFoldersEditor.Take(MaximumFavoriteFolders).ToList();
                PopulateFavoriteFoldersEditor();
                recentFilesActionText.Text = Loc.T("La cartella verrà salvata premendo Applica.");
            }
            catch (Exception exception)
            {
                Localization.LocalizedMessageBox.Show(
                    dialog,
                    Loc.F(
                        "Dynamic.109",
                        $"Cartella non valida.\n{exception.Message}"),
                    "Cartelle preferite",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        private void RemoveFavoriteFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Needs a selected ListBoxItem whose Tag is a string; otherwise nothing happens.
            if (favoriteFoldersList.SelectedItem is not ListBoxItem item ||
                item.Tag is not string folder)
                return;

            // Every entry equal to the selected path, ignoring case, is removed from the editing
            // list, and the list is then redrawn.
            favoriteFoldersEditor.RemoveAll(candidate =>
                string.Equals(candidate, folder, StringComparison.OrdinalIgnoreCase));
            PopulateFavoriteFoldersEditor();
            recentFilesActionText.Text = Loc.T("La cartella verrà rimossa premendo Applica.");
        }
    }
    }
}
