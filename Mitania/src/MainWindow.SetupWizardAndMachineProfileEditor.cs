/*
 * Runs a three-step machine setup wizard and a machine-profile editor, each as a state object that
 * holds the controls its dialog built. The wizard moves between pages by changing currentStep and
 * calling RefreshWizardStepVisibility. The machine page is checked before the last page opens.
 * Finish checks every numeric field again, writes the values into the owner's _appConfig and
 * _uiPreferences, saves them to disk and refreshes the owner's UI. The profile editor loads a
 * MachineConfiguration into its controls and keeps a clone in editingProfileTemplate. Two flags,
 * updatingEditors and updatingProfileSpeedUnit, stop the selection-change handlers from converting
 * speed values while code is setting the controls.
 */
using System;using System.Collections;using System.Collections.Concurrent;using System.Collections.Generic;using System.Collections.ObjectModel;using System.ComponentModel;using System.Diagnostics;using System.Drawing;using System.Globalization;using System.IO;using System.IO.Ports;using System.Linq;using System.Net;using System.Net.Http;using System.Net.Mail;using System.Net.NetworkInformation;using System.Net.Sockets;using System.Net.WebSockets;using System.Numerics;using System.Reflection;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Shapes;using SkiaSharp;using SkiaSharp.Views.Desktop;using SkiaSharp.Views.WPF;using Mitania.Localization;
namespace Mitania
{
    public partial class MainWindow
    {
        private sealed partial class InitialSetupWizardState
        {
            /// <summary>
            /// Main window whose _appConfig, _uiPreferences and refresh methods Finish writes to
            /// and calls.
            /// </summary>
            public MainWindow owner;

            /// <summary>
            /// Wizard window; each close path sets its DialogResult before closing it.
            /// </summary>
            public Window dialog;

            /// <summary>
            /// Visible page index: 0 is the page with acceptCheck, 1 the machine page that
            /// ValidateMachinePage checks, and 2 the page with the Finish button.
            /// </summary>
            public int currentStep;

            /// <summary>
            /// Becomes true only after Finish succeeds; CloseWithoutSavingButton_Click reports it
            /// as the DialogResult.
            /// </summary>
            public bool completed;

            /// <summary>
            /// Only chooses which completion message Finish passes to UpdateStatus.
            /// </summary>
            public bool firstRunMode;

            public ScrollViewer pageOneScroll;

            public Grid pageTwoGrid;

            public Grid pageThreeGrid;

            public Button backButton;

            public Button nextButton;

            public Button finishButton;

            public TextBlock stepText;

            public TextBlock wizardStatusText;

            public CheckBox acceptCheck;

            public TextBox widthBox;

            public TextBox heightBox;

            public TextBox powerWattsBox;

            public TextBox profileNameBox;

            public TextBox machineNameBox;

            public ComboBox originBox;

            public ComboBox laserTypeBox;

            public ComboBox speedUnitBoxWizard;

            public ComboBox baudBox;

            public ComboBox preferredPortBox;

            public TextBox maxSBoxWizard;

            public ComboBox laserModeBox;

            public TextBox travelSpeedBoxWizard;

            public TextBox frameSpeedBoxWizard;

            public TextBox framePowerBoxWizard;

            public CheckBox airAssistAvailableCheck;

            public ComboBox airAssistCommandBoxWizard;

            public CheckBox requireFrameCheck;

            public CheckBox homeOnConnectCheck;

            public CheckBox blockOutsideCheck;

            /// <summary>
            /// Read only by Finish: when true, blockOutsideCheck's state replaces
            /// initialWizardOutsideMode.
            /// </summary>
            public bool blockOutsideCheckChanged;

            /// <summary>
            /// Preflight mode written back by Finish when the checkbox was not toggled.
            /// </summary>
            public MainWindow.LaserPreflightRuleMode initialWizardOutsideMode;

            /// <summary>
            /// Shows exactly one page for steps 0 to 2. Back is hidden on step 0, Next shows on
            /// steps 0 and 1, and Finish shows only on step 2. Any value above 2 takes the default
            /// label arm but shows no page.
            /// </summary>
            internal void RefreshWizardStepVisibility()
            {
                pageOneScroll.Visibility = ((currentStep == 0) ? Visibility.Visible : Visibility.Collapsed);
                pageTwoGrid.Visibility = ((currentStep == 1) ? Visibility.Visible : Visibility.Collapsed);
                pageThreeGrid.Visibility = ((currentStep == 2) ? Visibility.Visible : Visibility.Collapsed);
                backButton.Visibility = ((currentStep == 0) ? Visibility.Collapsed : Visibility.Visible);
                nextButton.Visibility = ((currentStep < 2) ? Visibility.Visible : Visibility.Collapsed);
                finishButton.Visibility = ((currentStep == 2) ? Visibility.Visible : Visibility.Collapsed);
                stepText.Text = currentStep switch
                {
                    0 => Loc.K("Setup.Step1Of3"),
                    1 => Loc.K("Setup.Step2Of3"),
                    _ => Loc.K("Setup.Step3Of3"),
                };
                // On step 0 Next follows acceptCheck; both checkbox handlers rerun this method so
                // the button updates as the box is toggled. On other steps Next is always enabled.
                nextButton.IsEnabled = currentStep != 0 || acceptCheck.IsChecked == true;
            }

            /// <summary>
            /// Advances by one step at most. On step 2 nothing happens, since the method has no
            /// branch for it and the button is hidden there.
            /// </summary>
            internal void NextButton_Click(object sender, RoutedEventArgs e)
            {
                if (currentStep == 0)
                {
                    // Acceptance is checked again here in addition to the disabled button, and a
                    // warning box is shown if the box is unchecked.
                    if (acceptCheck.IsChecked != true)
                    {
                        LocalizedMessageBox.Show(dialog, "Per proseguire devi accettare il disclaimer. È il genere di formalità che tutti odiano finché non parte il primo taglio sbagliato.", "Prima configurazione", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    currentStep = 1;
                    RefreshWizardStepVisibility();
                }
                else if (currentStep == 1 && ValidateMachinePage())
                {
                    // Reached only when ValidateMachinePage() returns true; otherwise the wizard stays on step 1.
                    // ClearWizardStatusText() runs before the page is shown.
                    currentStep = 2;
                    ClearWizardStatusText();
                    RefreshWizardStepVisibility();
                }
            }

            internal void BackButton_Click(object sender, RoutedEventArgs e)
            {
                // Math.Max keeps the step at 0 or above, so Back on step 0 leaves the wizard on
                // the first page.
                currentStep = Math.Max(0, currentStep - 1);
                RefreshWizardStepVisibility();
            }

            /// <summary>
            /// Closes without writing any configuration. DialogResult is completed, which stays
            /// false unless Finish has already succeeded.
            /// </summary>
            internal void CloseWithoutSavingButton_Click(object sender, RoutedEventArgs e)
            {
                dialog.DialogResult = completed;
                dialog.Close();
            }

            /// <summary>
            /// Checks every field in turn. Each failure writes its message, sends the wizard back
            /// to step 1 and returns before any of the configuration assignments below run.
            /// </summary>
            internal void FinishButton_Click(object sender, RoutedEventArgs e)
            {
                // Cleared first so that only the message from this attempt can remain.
                wizardStatusText.Text = string.Empty;
                // Commas become dots and parsing uses the invariant culture, so "300,5" and
                // "300.5" both give 300.5. Width and height must be strictly positive.
                if (!double.TryParse((widthBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var workAreaWidthMm) || workAreaWidthMm <= 0.0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una larghezza area valida maggiore di zero."); currentStep = 1; RefreshWizardStepVisibility(); return;
                }
                if (!double.TryParse((heightBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var workAreaHeightMm) || workAreaHeightMm <= 0.0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci un'altezza area valida maggiore di zero."); currentStep = 1; RefreshWizardStepVisibility(); return;
                }
                // Nominal power may be zero, unlike width and height; negative values are
                // rejected.
                if (!double.TryParse((powerWattsBox.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var nominalPowerWatts) || nominalPowerWatts < 0.0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una potenza nominale valida."); currentStep = 1; RefreshWizardStepVisibility(); return;
                }
                // Parsed as an integer only, so "1000.5" is rejected even though the other numeric
                // fields accept decimals.
                if (!int.TryParse(maxSBoxWizard.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxSValue) || maxSValue <= 0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci un valore S-max valido maggiore di zero."); currentStep = 1; RefreshWizardStepVisibility(); return;
                }
                // Both speeds are parsed in the unit selected in the wizard, and the results are
                // stored below as the mm/min defaults.
                string speedUnitMode = MainWindow.ReadSpeedUnitComboBox(speedUnitBoxWizard);
                if (!LaserSpeedUnits.TryParseDisplaySpeed(travelSpeedBoxWizard.Text, speedUnitMode, out var travelSpeedMmMin) || travelSpeedMmMin <= 0.0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una velocità G0 valida maggiore di zero."); currentStep = 1; RefreshWizardStepVisibility(); return;
                }
                if (!LaserSpeedUnits.TryParseDisplaySpeed(frameSpeedBoxWizard.Text, speedUnitMode, out var frameSpeedMmMin) || frameSpeedMmMin <= 0.0)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una velocità test cornice valida maggiore di zero."); currentStep = 1; RefreshWizardStepVisibility(); return;
                }
                // Frame power must lie in 0.1 to 10 inclusive. ValidateMachinePage does not test
                // this field, so an out-of-range value gets past step 1 and is reported here.
                if (!double.TryParse((framePowerBoxWizard.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var framePowerPercent) || framePowerPercent < 0.1 || framePowerPercent > 10)
                {
                    wizardStatusText.Text = Loc.T("Inserisci una potenza test cornice tra 0,1% e 10%."); currentStep = 1; RefreshWizardStepVisibility(); return;
                }
                // Receives the raw width and height text and the origin index; a returned error
                // message is shown as it is.
                if (!owner.TryApplyMachineSettings(widthBox.Text ?? string.Empty, heightBox.Text ?? string.Empty, originBox.SelectedIndex, out var error))
                {
                    wizardStatusText.Text = error; currentStep = 1; RefreshWizardStepVisibility(); return;
                }
                owner._appConfig.Normalize();
                owner._appConfig.DisclaimerAccepted = acceptCheck.IsChecked == true;
                // The acceptance time is stamped on every successful Finish, while InstalledUtc is
                // set only when it is still null.
                owner._appConfig.DisclaimerAcceptedUtc = DateTime.UtcNow;
                owner._appConfig.IsOnboardingCompleted = true;
                owner._appConfig.InstalledUtc ??= DateTime.UtcNow;
                owner._appConfig.LastUpdatedUtc = DateTime.UtcNow;
                // A blank name falls back to a fixed default; any other name is stored trimmed.
                owner._appConfig.Machine.ProfileName = string.IsNullOrWhiteSpace(profileNameBox.Text) ? "Profilo principale" : profileNameBox.Text.Trim();
                owner._appConfig.Machine.MachineName = string.IsNullOrWhiteSpace(machineNameBox.Text) ? "Mitania Machine" : machineNameBox.Text.Trim();
                owner._appConfig.Machine.WorkAreaWidthMm = workAreaWidthMm;
                owner._appConfig.Machine.WorkAreaHeightMm = workAreaHeightMm;
                // Clamped to 0..3, so an empty selection (-1) is stored as origin 0.
                owner._appConfig.Machine.OriginIndex = Math.Clamp(originBox.SelectedIndex, 0, 3);
                owner._appConfig.Machine.LaserType = MainWindow.ReadLaserTypeComboBox(laserTypeBox);
                owner._appConfig.Machine.NominalPowerWatts = nominalPowerWatts;
                owner._appConfig.Machine.ControllerType = "GRBL / ESP32";
                owner._appConfig.Machine.SpeedUnitMode = speedUnitMode;
                // A missing or non-numeric baud selection falls back to 115200.
                owner._appConfig.Machine.DefaultBaudRate = (int.TryParse(baudBox.SelectedItem?.ToString(), out var result) ? result : 115200);
                owner._appConfig.Machine.PreferredPortName = MainWindow.ReadPreferredPortName(preferredPortBox);
                owner._appConfig.Machine.MaxSValue = maxSValue;
                // The previous mode is read before it is overwritten, so the layer synchronization
                // receives both the old and the new mode. Index 1 selects M3 and any other index
                // selects M4.
                var old = MainWindow.NormalizeLayerLaserMode(owner._appConfig.Machine.DefaultLaserMode);
                owner._appConfig.Machine.DefaultLaserMode = ((laserModeBox.SelectedIndex == 1) ? LayerLaserModeM3 : LayerLaserModeM4);
                owner.SynchronizeDefaultWorkspaceLayersWithMachineLaserMode(old, owner._appConfig.Machine.DefaultLaserMode);
                owner._appConfig.Machine.DefaultTravelSpeedMmMin = travelSpeedMmMin;
                owner._appConfig.Machine.DefaultFrameSpeedMmMin = frameSpeedMmMin;
                owner._appConfig.Machine.DefaultFramePowerPercent = framePowerPercent;
                owner._appConfig.Machine.HasAirAssist = airAssistAvailableCheck.IsChecked == true;
                // Index 1 selects M7; any other index selects M8.
                owner._appConfig.Machine.AirAssistOnCommand = ((airAssistCommandBoxWizard.SelectedIndex == 1) ? "M7" : "M8");
                owner._appConfig.Machine.RequireFrameBeforeStart = requireFrameCheck.IsChecked == true;
                owner._appConfig.Machine.HomeOnConnect = homeOnConnectCheck.IsChecked == true;
                // These two settings are fixed by the wizard rather than read from a control.
                owner._appConfig.Machine.ReturnHomeAtEnd = true;
                owner._uiPreferences.ShowSafetyChecklistInStartJobWindow = false;
                // The checkbox decides only if the user toggled it. Otherwise
                // initialWizardOutsideMode is kept as loaded, so a mode other than Block or Off
                // survives an untouched wizard.
                owner._uiPreferences.PreflightOutsideMachineAreaMode = (blockOutsideCheckChanged ? ((blockOutsideCheck.IsChecked == true) ? MainWindow.LaserPreflightRuleMode.Block : MainWindow.LaserPreflightRuleMode.Off) : initialWizardOutsideMode);
                // The boolean mirrors the mode and is true only when the mode is Block.
                owner._uiPreferences.BlockStartJobIfOutsideMachineArea = owner._uiPreferences.PreflightOutsideMachineAreaMode == MainWindow.LaserPreflightRuleMode.Block;
                // The current configuration is captured into _appConfig before it is saved to
                // disk. The UI refresh calls that follow then work from the values just saved.
                owner.CaptureCurrentConfigurationIntoAppConfig();
                owner.SaveAppConfigurationToDisk();
                owner.ApplyConfiguredMainFrameGuideLaserPowerToUi();
                owner.ApplyMainSpeedDefaultsForCurrentUnit();
                owner.UpdateOperationPanelUI();
                owner.RefreshMaterialLibraryPanel();
                owner.ApplyUiPreferencesToScene();
                owner.AutomaticHomingConfigurationChanged();
                owner.EnsureWorkspaceSurfaceSize();
                owner.FitWorkspaceToView();
                owner.UpdateStatus(firstRunMode ? "Configurazione iniziale completata." : "Configurazione macchina aggiornata.");
                // Set before the dialog closes, so the result stays true.
                completed = true;
                dialog.DialogResult = true;
                dialog.Close();
            }

            // The machine page is checked before the safety page opens, with the same rules
            // Finish applies again before saving.
            internal bool ValidateMachinePage()
            {
                // Uses the same comma-to-dot, invariant-culture parse as Finish. With allowZero
                // set, 0 passes, so a power of 0 is valid while a width of 0 is not. Negative
                // values always fail.
                static bool Positive(string text, bool allowZero) => double.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && (allowZero ? value >= 0.0 : value > 0.0);
                var unit = MainWindow.ReadSpeedUnitComboBox(speedUnitBoxWizard);
                // The chained conditionals stop at the first failing field and return its message,
                // in the same order Finish uses. With width "0" and height "abc", only the width
                // message is shown.
                string error = !Positive(widthBox.Text, false) ? Loc.T("Inserisci una larghezza area valida maggiore di zero.")
                    : !Positive(heightBox.Text, false) ? Loc.T("Inserisci un'altezza area valida maggiore di zero.")
                    : !Positive(powerWattsBox.Text, true) ? Loc.T("Inserisci una potenza nominale valida.")
                    : !int.TryParse(maxSBoxWizard.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxS) || maxS <= 0 ? Loc.T("Inserisci un valore S-max valido maggiore di zero.")
                    : !LaserSpeedUnits.TryParseDisplaySpeed(travelSpeedBoxWizard.Text, unit, out var travel) || travel <= 0.0 ? Loc.T("Inserisci una velocità G0 valida maggiore di zero.")
                    : !LaserSpeedUnits.TryParseDisplaySpeed(frameSpeedBoxWizard.Text, unit, out var frame) || frame <= 0.0 ? Loc.T("Inserisci una velocità test cornice valida maggiore di zero.")
                    : null;
                // On success the status text is left as it is, and NextButton_Click clears it
                // afterwards.
                if (error != null)
                    wizardStatusText.Text = error;
                return error == null;
            }

            // Clears a message left by an earlier failed check before the next page shows.
            internal void ClearWizardStatusText()
            {
                wizardStatusText.Text = string.Empty;
            }

            /// <summary>
            /// Reruns the refresh so Next becomes enabled on step 0.
            /// </summary>
            internal void AcceptCheck_Checked(object sender, RoutedEventArgs e)
            {
                RefreshWizardStepVisibility();
            }

            /// <summary>
            /// Reruns the refresh so Next becomes disabled again on step 0.
            /// </summary>
            internal void AcceptCheck_Unchecked(object sender, RoutedEventArgs e)
            {
                RefreshWizardStepVisibility();
            }
        }

        private sealed partial class MachineProfilesDialogState
        {
            /// <summary>
            /// Clone of the profile being edited, made by FillProfileEditorFields and updated by
            /// ScanningOffsetButton_Click. When it is null, reads fall back to
            /// owner._appConfig.Machine.
            /// </summary>
            public MainWindow.MachineConfiguration editingProfileTemplate;

            public MainWindow owner;

            public TextBlock scanOffsetSummary;

            public ComboBox speedUnitBox;

            public ComboBox laserTypeBox;

            public TextBox co2RasterOverscanBox;

            public CheckBox co2FirmwareValidationCheck;

            public TextBox framePowerBox;

            public CheckBox co2LowPowerFrameCheck;

            /// <summary>
            /// True while ApplyProfileEditorSpeedUnit changes the unit combo, so the
            /// SelectionChanged handlers do not apply or convert a second time.
            /// </summary>
            public bool updatingProfileSpeedUnit;

            public TextBox travelSpeedBox;

            public TextBox frameSpeedBox;

            /// <summary>
            /// True while FillProfileEditorFields loads a profile, so the handlers do not convert
            /// values that already arrive in the profile's own unit.
            /// </summary>
            public bool updatingEditors;

            public ComboBox scanDirectionBox;

            public Window dialog;

            public ListBox profileList;

            /// <summary>
            /// Profile name at load time, or null when the editor was filled for a new profile.
            /// </summary>
            public string editingOriginalProfileName;

            public TextBox profileNameBox;

            public TextBox machineNameBox;

            public TextBox widthBox;

            public TextBox heightBox;

            public ComboBox originBox;

            public TextBox powerWattsBox;

            public ComboBox controllerBox;

            public ComboBox baudBox;

            public ComboBox preferredPortBox;

            public TextBox maxSBox;

            public ComboBox laserModeBox;

            public TextBox pointerOffsetXBox;

            public TextBox pointerOffsetYBox;

            public CheckBox airAssistCheck;

            public ComboBox airAssistCommandBox;

            public CheckBox requireFrameCheck;

            public CheckBox homeOnConnectCheck;

            public CheckBox returnHomeCheck;

            public CheckBox rotaryDefaultCheck;

            public ComboBox rotaryHardwareBox;

            public ComboBox rotaryModeBox;

            public TextBox rotaryDiameterBox;

            public TextBox rotaryRollerDiameterBox;

            public TextBox rotaryMotorStepsBox;

            public TextBox rotaryMicrostepsBox;

            public TextBox rotaryGearRatioBox;

            public TextBox rotarySafeMarginBox;

            public CheckBox rotaryMirrorCheck;

            /// <summary>
            /// Drops points whose speed is at or below 1e-6 and needs at least two remaining
            /// points. The first and last of the normalized list are shown as the range, in the
            /// unit currently selected. For example, points at 0, 3000 and 6000 give two measured
            /// speeds, shown from 3000 to 6000.
            /// </summary>
            internal void RefreshScanningOffsetSummary()
            {
                MainWindow.MachineConfiguration machineConfiguration = editingProfileTemplate ?? owner._appConfig.Machine;
                List<MainWindow.ScanningOffsetCalibrationPoint> measuredPoints = MainWindow.NormalizeScanningOffsetCalibrationPoints(machineConfiguration.ScanningOffsetCalibrationPoints).Where((MainWindow.ScanningOffsetCalibrationPoint point) => point.SpeedMmMin > 1E-06).ToList();
                string stateText = (machineConfiguration.ScanningOffsetEnabled ? "attiva" : "disattivata");
                scanOffsetSummary.Text = ((measuredPoints.Count >= 2) ? Loc.F("Dynamic.105", $"Compensazione {stateText} · {measuredPoints.Count} velocità misurate · interpolazione/estrapolazione da {MainWindow.FormatSpeedForUnitWithFeed(measuredPoints[0].SpeedMmMin, MainWindow.ReadSpeedUnitComboBox(speedUnitBox))} a {MainWindow.FormatSpeedForUnitWithFeed(measuredPoints[measuredPoints.Count - 1].SpeedMmMin, MainWindow.ReadSpeedUnitComboBox(speedUnitBox))}.") : ("Compensazione " + stateText + " · tabella non calibrata. Servono almeno due velocità reali oltre al punto zero."));
            }

            /// <summary>
            /// Overscan and firmware validation are enabled only for CO2, and frame power only for
            /// other types. The low-power frame box is unchecked for every type.
            /// </summary>
            internal void RefreshCo2TechnicalControls()
            {
                bool isCo2 = LaserSpeedUnits.IsCo2(MainWindow.ReadLaserTypeComboBox(laserTypeBox));
                co2RasterOverscanBox.IsEnabled = isCo2;
                co2FirmwareValidationCheck.IsEnabled = isCo2;
                framePowerBox.IsEnabled = !isCo2;
                co2LowPowerFrameCheck.IsChecked = false;
            }

            /// <summary>
            /// speedUnitBox.Tag records the unit the speed boxes currently show, defaulting to
            /// mm/min when unset. It is kept apart from the selection because the selection has
            /// already changed when the handler runs. The method returns early only when the Tag
            /// and the selection both already equal the normalized mode.
            /// </summary>
            internal void ApplyProfileEditorSpeedUnit(string requestedMode, bool convertExistingValues)
            {
                string shownMode = (speedUnitBox.Tag as string) ?? "mm/min";
                string newMode = LaserSpeedUnits.NormalizeSpeedUnitMode(requestedMode);
                if (shownMode == newMode && MainWindow.IsSpeedUnitComboBoxSelectionMode(speedUnitBox, newMode))
                {
                    return;
                }
                // Set before SelectSpeedUnitComboBox, which can raise SelectionChanged again. The
                // finally block clears it even if a conversion throws.
                updatingProfileSpeedUnit = true;
                try
                {
                    // Conversion goes from the unit in the Tag to the new one. Callers that write
                    // fresh text afterwards pass false.
                    if (convertExistingValues)
                    {
                        MainWindow.ConvertSpeedTextBoxUnit(travelSpeedBox, shownMode, newMode);
                        MainWindow.ConvertSpeedTextBoxUnit(frameSpeedBox, shownMode, newMode);
                    }
                    MainWindow.SelectSpeedUnitComboBox(speedUnitBox, newMode);
                    speedUnitBox.Tag = newMode;
                    // The tooltip describes mm/s only when that unit is active; for any other mode
                    // it describes mm/min.
                    travelSpeedBox.ToolTip = ((!LaserSpeedUnits.IsMmSec(newMode)) ? "Valore mostrato e salvato per GRBL come mm/min." : "Valore mostrato in mm/s. Il G-code userà F in mm/min.");
                    frameSpeedBox.ToolTip = travelSpeedBox.ToolTip;
                }
                finally
                {
                    updatingProfileSpeedUnit = false;
                }
            }

            /// <summary>
            /// A user choice converts the shown speeds from the unit in the Tag to the new unit.
            /// The summary is refreshed on every change, including those made during loads.
            /// </summary>
            internal void SpeedUnitBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                if (!updatingEditors && !updatingProfileSpeedUnit)
                {
                    ApplyProfileEditorSpeedUnit(MainWindow.ReadSpeedUnitComboBox(speedUnitBox), convertExistingValues: true);
                }
                RefreshScanningOffsetSummary();
            }

            /// <summary>
            /// Works on a clone that carries the scan direction now selected (index 1 is
            /// unidirectional), so cancelling leaves editingProfileTemplate unchanged. On
            /// acceptance only the three scanning-offset fields are copied into the template, which
            /// is created from the clone if it was null.
            /// </summary>
            internal void ScanningOffsetButton_Click(object sender, RoutedEventArgs e)
            {
                MainWindow.MachineConfiguration machineConfiguration = (editingProfileTemplate ?? owner._appConfig.Machine).Clone();
                machineConfiguration.DefaultScanDirectionMode = ((scanDirectionBox.SelectedIndex == 1) ? ScanDirectionUnidirectional : ScanDirectionBidirectional);
                if (!owner.ShowScanningOffsetProfileDialog(dialog, machineConfiguration, MainWindow.ReadSpeedUnitComboBox(speedUnitBox)))
                {
                    return;
                }
                editingProfileTemplate ??= machineConfiguration.Clone();
                editingProfileTemplate.ScanningOffsetEnabled = machineConfiguration.ScanningOffsetEnabled;
                editingProfileTemplate.ScanningOffsetCalibrationPoints = MainWindow.NormalizeScanningOffsetCalibrationPoints(machineConfiguration.ScanningOffsetCalibrationPoints);
                editingProfileTemplate.ScanningOffsetConventionVersion = machineConfiguration.ScanningOffsetConventionVersion;
                RefreshScanningOffsetSummary();
            }

            /// <summary>
            /// Switches the editor to the laser type's preferred speed unit and converts the shown
            /// values, then updates the CO2-only controls. During loads only the controls are
            /// updated.
            /// </summary>
            internal void LaserTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                if (!updatingEditors && !updatingProfileSpeedUnit)
                {
                    ApplyProfileEditorSpeedUnit(LaserSpeedUnits.GetPreferredSpeedUnitForLaserType(MainWindow.ReadLaserTypeComboBox(laserTypeBox)), convertExistingValues: true);
                }
                RefreshCo2TechnicalControls();
            }

            /// <summary>
            /// Setting ItemsSource to null first makes the ListBox re-read the same collection
            /// instance. Selection tries selectName, then the active machine's profile name, then
            /// the first profile, matching names case-insensitively. An empty list leaves nothing
            /// selected.
            /// </summary>
            internal void RefreshProfileList(string selectName = null)
            {
                owner._appConfig.Normalize();
                profileList.ItemsSource = null;
                profileList.ItemsSource = owner._appConfig.MachineProfiles;
                profileList.DisplayMemberPath = "ProfileName";
                MainWindow.MachineConfiguration machineConfiguration = null;
                if (!string.IsNullOrWhiteSpace(selectName))
                {
                    machineConfiguration = owner._appConfig.MachineProfiles.FirstOrDefault((MainWindow.MachineConfiguration profile) => string.Equals(profile.ProfileName, selectName, StringComparison.OrdinalIgnoreCase));
                }
                machineConfiguration ??= owner._appConfig.MachineProfiles.FirstOrDefault((MainWindow.MachineConfiguration profile) => string.Equals(profile.ProfileName, owner._appConfig.Machine.ProfileName, StringComparison.OrdinalIgnoreCase));
                machineConfiguration ??= owner._appConfig.MachineProfiles.FirstOrDefault();
                profileList.SelectedItem = machineConfiguration;
            }

            /// <summary>
            /// Normalizes the passed profile in place and keeps a clone as the editing template.
            /// updatingEditors is held true while the controls are set, so their change handlers
            /// skip unit conversion.
            /// </summary>
            internal void FillProfileEditorFields(MainWindow.MachineConfiguration profile, bool createsNewProfile = false)
            {
                updatingEditors = true;
                profile.Normalize();
                editingProfileTemplate = profile.Clone();
                editingOriginalProfileName = (createsNewProfile ? null : profile.ProfileName);
                profileNameBox.Text = profile.ProfileName;
                machineNameBox.Text = profile.MachineName;
                widthBox.Text = MainWindow.Fmt(profile.WorkAreaWidthMm);
                heightBox.Text = MainWindow.Fmt(profile.WorkAreaHeightMm);
                originBox.SelectedIndex = Math.Clamp(profile.OriginIndex, 0, 3);
                MainWindow.SelectLaserTypeComboBox(laserTypeBox, profile.LaserType);
                // The unit is applied without conversion before the speed boxes are filled, so the
                // text written below is already in the profile's unit.
                ApplyProfileEditorSpeedUnit(profile.SpeedUnitMode, convertExistingValues: false);
                powerWattsBox.Text = MainWindow.Fmt(profile.NominalPowerWatts);
                MainWindow.SelectMachineProfileComboItem(controllerBox, "GRBL / ESP32");
                MainWindow.SelectMachineProfileComboItem(baudBox, profile.DefaultBaudRate.ToString(CultureInfo.InvariantCulture));
                MainWindow.PopulatePreferredPortComboBox(preferredPortBox, profile.PreferredPortName);
                maxSBox.Text = profile.MaxSValue.ToString(CultureInfo.InvariantCulture);
                // Index 1 means M3; any other stored mode selects index 0.
                laserModeBox.SelectedIndex = (string.Equals(profile.DefaultLaserMode, LayerLaserModeM3, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                travelSpeedBox.Text = MainWindow.Fmt(LaserSpeedUnits.ToDisplayUnit(profile.DefaultTravelSpeedMmMin, profile.SpeedUnitMode));
                frameSpeedBox.Text = MainWindow.Fmt(LaserSpeedUnits.ToDisplayUnit(profile.DefaultFrameSpeedMmMin, profile.SpeedUnitMode));
                framePowerBox.Text = MainWindow.Fmt(profile.DefaultFramePowerPercent);
                pointerOffsetXBox.Text = MainWindow.Fmt(profile.PointerOffsetXmm);
                pointerOffsetYBox.Text = MainWindow.Fmt(profile.PointerOffsetYmm);
                co2RasterOverscanBox.Text = MainWindow.Fmt(profile.Co2RasterOverscanMm);
                scanDirectionBox.SelectedIndex = ((MainWindow.NormalizeScanDirectionMode(profile.DefaultScanDirectionMode, false) == ScanDirectionUnidirectional) ? 1 : 0);
                co2FirmwareValidationCheck.IsChecked = profile.RequireCo2FirmwareValidation;
                co2LowPowerFrameCheck.IsChecked = false;
                // This also writes to the passed profile object, not just to the editor.
                profile.AllowCo2LowPowerFrame = false;
                airAssistCheck.IsChecked = profile.HasAirAssist;
                MainWindow.SelectMachineProfileComboItem(airAssistCommandBox, profile.AirAssistOnCommand);
                requireFrameCheck.IsChecked = profile.RequireFrameBeforeStart;
                homeOnConnectCheck.IsChecked = profile.HomeOnConnect;
                // Always checked on load, whatever the profile stores.
                returnHomeCheck.IsChecked = true;
                rotaryDefaultCheck.IsChecked = profile.RotaryEnabled;
                rotaryHardwareBox.SelectedIndex = (string.Equals(MainWindow.NormalizeRotaryHardwareType(profile.RotaryHardwareType), RotaryHardwareChuck, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                rotaryModeBox.SelectedIndex = (string.Equals(MainWindow.NormalizeRotaryMode(profile.RotaryMode), RotaryModeAAxisDegrees, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                // Rotary values at or below zero are shown as defaults: diameter 50, roller 20,
                // steps 200, microsteps 16, gear ratio 1.
                rotaryDiameterBox.Text = MainWindow.Fmt((profile.RotaryDiameterMm <= 0.0) ? 50.0 : profile.RotaryDiameterMm);
                rotaryRollerDiameterBox.Text = MainWindow.Fmt((profile.RotaryRollerDiameterMm <= 0.0) ? 20.0 : profile.RotaryRollerDiameterMm);
                rotaryMotorStepsBox.Text = MainWindow.Fmt((profile.RotaryMotorStepsPerRev <= 0.0) ? 200.0 : profile.RotaryMotorStepsPerRev);
                rotaryMicrostepsBox.Text = MainWindow.Fmt((profile.RotaryMicrosteps <= 0.0) ? 16.0 : profile.RotaryMicrosteps);
                rotaryGearRatioBox.Text = MainWindow.Fmt((profile.RotaryGearRatio <= 0.0) ? 1.0 : profile.RotaryGearRatio);
                // Only a negative margin is replaced by 2; a margin of 0 is shown as 0.
                rotarySafeMarginBox.Text = MainWindow.Fmt((profile.RotarySafeMarginMm < 0.0) ? 2.0 : profile.RotarySafeMarginMm);
                rotaryMirrorCheck.IsChecked = profile.RotaryMirrorY;
                updatingEditors = false;
                // These refreshes run after the flag is cleared, so they reflect the fully loaded
                // controls.
                RefreshCo2TechnicalControls();
                RefreshScanningOffsetSummary();
            }
        }
    }
}
