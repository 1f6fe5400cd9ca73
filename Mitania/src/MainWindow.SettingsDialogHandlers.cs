/*
 * Event handlers for the settings dialog, plus the window-level step that downloads an update
 * package. The nested dialog state reacts to clicks and check changes. Some handlers only enable
 * or disable related controls or refresh texts. Some hand work to the owning window and show
 * errors in a message box or status line. Clearing the recent lists only sets pending flags.
 * Section resets write default values into the editor controls. AddSection builds each section,
 * its optional reset row and its navigation button, and the order of its calls sets the on-screen
 * order.
 */
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Mitania.Localization;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using DashStyles = System.Windows.Media.DashStyles;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Matrix = System.Windows.Media.Matrix;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using PointF = System.Drawing.PointF;
using Rect = System.Windows.Rect;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace Mitania
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Downloads the package found by the last update check into the update folder and records
        /// its path, as the update-now flow does before launching the updater.
        /// </summary>
        private async Task DownloadLatestInstallerAsync()
        {
            // Runs before any Update field is read, so the URL, hash and later writes all go
            // through the same configuration object after Normalize has run.
            _appConfig.Normalize();
            // Passes the URL and expected SHA-256 stored by the last update check. If the download
            // throws, the lines below never run, so no path or status is recorded and nothing is
            // saved; the exception reaches the caller, which shows it.
            string packagePath = await DownloadUpdatePackageAsync(_appConfig.Update.LastDownloadUrl, _appConfig.Update.LastExpectedPackageSha256);
            // The path of the downloaded package is stored and then persisted together with the
            // status text by the save call below.
            _appConfig.Update.LastDownloadedPackagePath = packagePath;
            _appConfig.Update.LastStatus = "Pacchetto aggiornamento scaricato e pronto per l'installazione.";
            SaveAppConfigurationToDisk();
        }

        private sealed partial class SettingsDialogState
        {
            internal void OpenFavoriteFolder_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                // The list items carry the folder path in Tag; a selection that is not a
                // ListBoxItem becomes null here.
                ListBoxItem item = favoriteFoldersList.SelectedItem as ListBoxItem;
                // Three cases fall into the warning branch: no selection, a Tag that is not a
                // string, or a path that no longer exists on disk. For example, a favorite
                // pointing to a folder on an unplugged drive gets the warning instead of a failed
                // launch.
                if (item == null || !(item.Tag is string folderPath) || !Directory.Exists(folderPath))
                {
                    LocalizedMessageBox.Show(dialog, "Seleziona una cartella disponibile.", "Cartelle preferite", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
                else
                {
                    try
                    {
                        // UseShellExecute lets the shell open the folder path in the system file
                        // browser; without it, starting a directory path as a process would fail.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = folderPath,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any launch failure is reported with its message rather than crashing the
                        // dialog.
                        LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.110", $"Impossibile aprire la cartella.\n{ex.Message}"), "Cartelle preferite", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    }
                }
            }
            internal void ClearRecentProjects_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                // Only a pending flag is set here; the list itself is not touched. Resetting the
                // "recentfiles" section sets this flag back to false.
                clearRecentProjectsRequested = true;
                recentFilesActionText.Text = Loc.T("La lista dei progetti recenti verrà svuotata premendo Applica.");
            }
            internal void ClearRecentImportedFiles_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                // Same deferred pattern as the projects list: the flag records the request and the
                // status text tells the user it applies on Apply.
                clearRecentImportedFilesRequested = true;
                recentFilesActionText.Text = Loc.T("La lista dei file importati recenti verrà svuotata premendo Applica.");
            }
            internal void UpdateRecentImportedFilesState()
            {
                // IsChecked is a nullable bool, so comparing with true treats both unchecked and
                // indeterminate as off and disables the count combo.
                maximumRecentImportedFilesCombo.IsEnabled = rememberRecentImportedFilesCheck.IsChecked == true;
            }
            internal void RememberRecentImportedFiles_Checked(object sender, System.Windows.RoutedEventArgs e)
            {
                UpdateRecentImportedFilesState();
            }
            internal void RememberRecentImportedFiles_Unchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                UpdateRecentImportedFilesState();
            }
            internal void RefreshPerformanceDiagnostics_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                // Rebuilds the text from the owning window each time, so the box shows current
                // values rather than those from when the dialog opened.
                performanceDiagnosticsText.Text = owner.BuildPerformanceDiagnosticsText();
            }
            internal void CopyPerformanceDiagnostics_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                // Copies whatever text the box currently shows, which may be stale if Refresh was
                // not pressed.
                owner.CopyPerformanceDiagnosticsToClipboard(dialog, performanceDiagnosticsText.Text);
            }
            internal void ResetUiLayout_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                // Any answer other than Yes, including closing the box, leaves the layout
                // untouched.
                if (LocalizedMessageBox.Show(dialog, "Ripristinare posizione e dimensione dei pannelli dell'interfaccia?\n\nLe impostazioni del progetto e della macchina non verranno modificate.", "Ripristina layout UI", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
                owner.ResetUiLayoutFromSettings();
                // Rebuilt after the reset so the diagnostics reflect the layout that was just
                // restored.
                performanceDiagnosticsText.Text = owner.BuildPerformanceDiagnosticsText();
            }
            internal void UpdateLogCleanupState()
            {
                // Both limits, retention days and maximum folder size, are editable only while
                // automatic cleanup is on; an indeterminate check counts as off.
                bool isEnabled = automaticLogCleanupCheck.IsChecked == true;
                diagnosticLogRetentionDaysBox.IsEnabled = isEnabled;
                diagnosticLogMaximumFolderMbBox.IsEnabled = isEnabled;
            }
            internal void AutomaticLogCleanup_Checked(object sender, System.Windows.RoutedEventArgs e)
            {
                UpdateLogCleanupState();
            }
            internal void AutomaticLogCleanup_Unchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                UpdateLogCleanupState();
            }
            internal void OpenDiagnosticLogsFolder_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.OpenDiagnosticLogsSettingsFolder(dialog);
            }
            internal void CleanupDiagnosticLogs_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.CleanupDiagnosticLogsNow(dialog);
            }
            internal void OpenAdvancedGCodeSettings_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                owner.OpenAdvancedGCodeSettingsDialog(dialog);
            }
            /// <summary>
            /// async void is required for an event handler, so every failure must be caught here;
            /// an exception escaping an async void method would not reach any awaiting caller.
            /// </summary>
            internal async void CheckForUpdates_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    // The manifest source is resolved from the saved configuration rather than
                    // from any field edited in the dialog.
                    UpdateCheckResult result = await owner.CheckForUpdatesAsync(GetEffectiveUpdateManifestSource(owner._appConfig.Update.ManifestSource));
                    // The steps run in order: first the result is stored in the configuration,
                    // then it is saved, and only then are the texts rebuilt, so the summary is
                    // built after the new result has been stored.
                    owner.ApplyUpdateCheckResultToConfig(result);
                    owner.SaveAppConfigurationToDisk();
                    RefreshUpdateTexts();
                }
                catch (Exception ex)
                {
                    // On failure only the status line changes; nothing is saved.
                    updateStatusText.Text = Loc.F("Dynamic.111", $"Errore aggiornamento: {ex.Message}");
                }
            }
            internal string BuildUpdateModeText()
            {
                // Unchecked and indeterminate both produce the "disabled" explanation.
                if (checkUpdatesOnStartupCheck.IsChecked != true)
                {
                    return "Disattivo: all'avvio non viene fatta nessuna ricerca automatica. Gli aggiornamenti si controllano solo con il tasto Aggiorna manualmente.";
                }

                return "Attivo: dopo la splash iniziale Vectorforge controlla gli aggiornamenti in silenzio. Se non trova nulla, non mostra notifiche.";
            }
            /// <summary>
            /// Both texts are rebuilt together; the mode text follows the checkbox, while the
            /// status comes from the owning window's summary.
            /// </summary>
            internal void RefreshUpdateTexts()
            {
                updateModeText.Text = BuildUpdateModeText();
                updateStatusText.Text = owner.BuildUpdateSettingsSummary();
            }
            internal void CheckUpdatesOnStartup_Checked(object sender, System.Windows.RoutedEventArgs e)
            {
                RefreshUpdateTexts();
            }
            internal void CheckUpdatesOnStartup_Unchecked(object sender, System.Windows.RoutedEventArgs e)
            {
                RefreshUpdateTexts();
            }
            internal async void DownloadLatestInstaller_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    // On success this handler updates no text itself; the downloaded path and
                    // status are written to the configuration by the awaited method.
                    await owner.DownloadLatestInstallerAsync();
                }
                catch (Exception ex)
                {
                    // The same message is written to the status line and then shown in a message
                    // box, so it stays visible after the box is closed.
                    updateStatusText.Text = Loc.F("Dynamic.112", $"Errore download aggiornamento: {ex.Message}");
                    LocalizedMessageBox.Show(dialog, updateStatusText.Text, Loc.T("Aggiornamento"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
            }
            internal void OpenUpdateFolder_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    // The package directory is created if missing before opening, so the button
                    // also works before any download has happened; CreateDirectory does nothing
                    // when it already exists.
                    string directory = owner.GetUpdatePackageDirectory();
                    Directory.CreateDirectory(directory);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = directory,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    LocalizedMessageBox.Show(dialog, Loc.F("Dynamic.113", $"Non sono riuscito ad aprire la cartella update.\n\n{ex.Message}"), "Aggiornamento", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
            }
            internal bool IsToolbarItemAvailable(TopToolbarPreferenceDefinition definition)
            {
                // Availability is decided by the owning window from the definition's Id alone.
                return owner.IsTopToolbarItemAvailableForCurrentEdition(definition.Id);
            }
            internal void ShowAllToolbarItems_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                // Checks every toolbar checkbox in the map; the choice takes effect only through
                // whatever reads these checks later.
                foreach (var check in topToolbarVisibilityChecks.Values)
                {
                    check.IsChecked = true;
                }
            }
            internal void ShowEssentialToolbarItems_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                // Eight item ids make up the essential set, compared without regard to case. For
                // example, a key "History" ends up checked and a key not in the set ends up
                // unchecked, so this both enables and disables.
                HashSet<string> ids = new HashSet<string>(new[] { "history", "simulation", "align", "distribute", "duplicate", "nesting", "mirror", "array" }, StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, CheckBox> pair in topToolbarVisibilityChecks)
                {
                    // Each checkbox is assigned, so any item outside the set is turned off even if
                    // it was on before.
                    pair.Value.IsChecked = ids.Contains(pair.Key);
                }
            }
            /// <summary>
            /// Restores one section's editor controls to their default values; only the controls
            /// change, not the saved configuration. A key that matches no case does nothing.
            /// Several cases end by calling the matching state updater so that dependent controls
            /// are enabled or disabled consistently with the new values.
            /// </summary>
            internal void ResetSection(string key)
            {
                switch (key)
                {
                    case "appearance":
                        // Index defaults assume the combo items keep their current order; for
                        // example, the handle size default is the second entry.
                        themeCombo.SelectedIndex = 0;
                        handleSizeCombo.SelectedIndex = 1;
                        rotationHandleDistanceSlider.Value = RotationHandleOffset;
                        cornerRadiusHandleDistanceSlider.Value = 7;
                        curveHandleDistanceSlider.Value = 12;
                        uiFontScaleSlider.Value = 100;
                        lineThicknessSlider.Value = 100;
                        break;

                    case "interface":
                        interfaceResolutionProfileCombo.SelectedIndex = 0;
                        // Called after the selection changes so the resolution editor's dependent
                        // controls match the restored profile.
                        RefreshInterfaceResolutionEditorState();
                        break;

                    case "canvaslabels":
                        overlayLabelScaleSlider.Value = 100;
                        showWorkspaceLabelsCheck.IsChecked = true;
                        showCreationLabelsCheck.IsChecked = true;
                        showResizeLabelsCheck.IsChecked = true;
                        showRotationAndRadiusLabelsCheck.IsChecked = true;
                        showSnapAndCoordinateLabelsCheck.IsChecked = true;
                        showCadMeasurementLabelsCheck.IsChecked = true;
                        showConstructionConstraintLabelsCheck.IsChecked = true;
                        showLaserPreviewLabelsCheck.IsChecked = true;
                        showPinnedMeasurementsCheck.IsChecked = false;
                        // Re-evaluates the label category controls after their checks were set,
                        // because the per-category state depends on them.
                        UpdateWorkspaceLabelCategoryState();
                        break;

                    case "workspaceappearance":
                        showWorkspaceGridCheck.IsChecked = true;
                        showWorkspaceMinorGridCheck.IsChecked = true;
                        showWorkspaceMajorGridCheck.IsChecked = true;
                        // Grid step defaults to 10, chosen through a helper rather than an index.
                        SelectWorkspaceGridStep(10d);
                        workspaceMajorGridEveryCombo.SelectedIndex = 0;
                        workspaceGridStyleCombo.SelectedIndex = 0;
                        adaptiveWorkspaceGridCheck.IsChecked = false;
                        minorGridOpacitySlider.Value = 100;
                        majorGridOpacitySlider.Value = 100;
                        linkGridSnapCheck.IsChecked = false;
                        showWorkspaceMachineBorderCheck.IsChecked = true;
                        workspaceBorderThicknessSlider.Value = 100;
                        shadeWorkspaceOutsideAreaCheck.IsChecked = true;
                        outsideAreaShadeSlider.Value = 100;
                        SetEditorColor(workspaceMachineAreaColorBox, string.Empty);
                        SetEditorColor(workspaceOutsideAreaColorBox, string.Empty);
                        SetEditorColor(workspaceMinorGridColorBox, string.Empty);
                        SetEditorColor(workspaceMajorGridColorBox, string.Empty);
                        SetEditorColor(workspaceBorderColorBox, string.Empty);
                        showWorkspaceRulerNumbersCheck.IsChecked = true;
                        showWorkspaceRulerTicksCheck.IsChecked = true;
                        workspaceRulerSidesCombo.SelectedIndex = 0;
                        workspaceRulerTextScaleSlider.Value = 100;
                        showWorkspaceMachineOriginCheck.IsChecked = false;
                        showWorkspaceMachineAxesCheck.IsChecked = false;
                        showMachinePositionOnWorkspaceCheck.IsChecked = true;
                        showWorkspaceSafetyMarginCheck.IsChecked = false;
                        workspaceSafetyMarginBox.Text = Loc.T("5");
                        workspaceContextMenuDistanceSlider.Value = 0;
                        // Runs after all grid and ruler values are set, so the editor's enabled
                        // states are computed from the final defaults.
                        UpdateWorkspaceGridEditorState();
                        break;

                    case "navigation":
                        showBottomZoomBarCheck.IsChecked = false;
                        zoomInSpeedSlider.Value = 20;
                        zoomOutSpeedSlider.Value = 20;
                        break;

                    case "drawing":
                        showMachineSidebarCheck.IsChecked = false;
                        snapEnabledCheck.IsChecked = true;
                        snapByDefaultCheck.IsChecked = true;
                        snapNodesCheck.IsChecked = true;
                        snapEndpointsCheck.IsChecked = true;
                        snapCentersCheck.IsChecked = true;
                        snapCenterAnchorCheck.IsChecked = true;
                        snapMidpointsCheck.IsChecked = true;
                        snapEdgesCheck.IsChecked = false;
                        snapIntersectionsCheck.IsChecked = true;
                        snapStepCombo.SelectedIndex = 1;
                        snapToleranceCombo.SelectedIndex = 2;
                        break;

                    case "shortcuts":
                        // The shortcut editor resets its own bindings.
                        shortcutSettingsEditor.ResetToDefaults();
                        break;

                    case "toolbar":
                        // Same effect as the show-all button: every toolbar item becomes visible.
                        foreach (var check in topToolbarVisibilityChecks.Values)
                        {
                            check.IsChecked = true;
                        }
                        break;

                    case "files":
                        projectRecoveryEnabledCheck.IsChecked = true;
                        projectRecoveryIdleBox.Text = Loc.T("3");
                        projectRecoveryMaximumIntervalBox.Text = Loc.T("30");
                        projectRecoveryCopiesBox.Text = Loc.T("3");
                        confirmUnsavedChangesCheck.IsChecked = true;
                        // Refreshes the recovery controls' enabled state after the recovery check
                        // is turned back on.
                        UpdateProjectRecoveryEditorState();
                        break;

                    case "recentfiles":
                        SelectRecentEntriesCount(maximumRecentProjectsCombo, 10, 10);
                        rememberRecentImportedFilesCheck.IsChecked = false;
                        SelectRecentEntriesCount(maximumRecentImportedFilesCombo, 10, 10);
                        rememberLastFileDialogFoldersCheck.IsChecked = false;
                        // Withdraws any clear request made earlier in this dialog, so resetting
                        // this section cancels a pending clear of either list.
                        clearRecentProjectsRequested = false;
                        clearRecentImportedFilesRequested = false;
                        recentFilesActionText.Text = Loc.T("Le cartelle preferite esistenti non vengono cancellate dal ripristino dei default.");
                        // The remember check was just turned off, so this disables the
                        // imported-files count combo.
                        UpdateRecentImportedFilesState();
                        break;

                    case "import":
                        svgDpiModeBox.SelectedIndex = 0;
                        svgCustomDpiBox.Text = Loc.T("96");
                        importPlacementCombo.SelectedIndex = 0;
                        dxfUnitlessModeCombo.SelectedIndex = 0;
                        askForDxfUnitlessCheck.IsChecked = false;
                        groupImportedVectorsCheck.IsChecked = true;
                        simplifyImportedPathsCheck.IsChecked = false;
                        importSimplificationToleranceBox.Text = Loc.T("0.1");
                        // Both updaters run after their check or mode controls are reset, so the
                        // custom DPI and tolerance boxes get matching enabled states.
                        UpdateSvgCustomDpiEditorState();
                        UpdateImportSimplificationEditorState();
                        break;

                    case "export":
                        defaultExportFolderBox.Text = string.Empty;
                        rememberLastExportFormatCheck.IsChecked = false;
                        exportOnlySelectionCheck.IsChecked = false;
                        exportIncludeHiddenCheck.IsChecked = false;
                        exportIncludeConstructionCheck.IsChecked = false;
                        exportCoordinateDecimalsCombo.SelectedIndex = 3;
                        openExportFolderCheck.IsChecked = false;
                        break;

                    case "lasertests":
                        // Speed defaults are converted to the unit currently selected in the
                        // machine section's combo. If that combo shows a different unit, the same
                        // base numbers (100, 1100, 1800, 500) appear converted; resetting
                        // "machine" first switches that combo to mm/min.
                        string laserTestSpeedUnit = ReadSpeedUnitComboBox(settingsSpeedUnitBox);
                        laserTestDefaultModeCombo.SelectedIndex = 0;
                        laserTestDefaultSizingCombo.SelectedIndex = 0;
                        laserTestMinSpeedBox.Text = Fmt(LaserSpeedUnits.ToDisplayUnit(100, laserTestSpeedUnit));
                        laserTestMaxSpeedBox.Text = Fmt(LaserSpeedUnits.ToDisplayUnit(1100, laserTestSpeedUnit));
                        laserTestMinPowerBox.Text = Loc.T("40");
                        laserTestMaxPowerBox.Text = Loc.T("90");
                        laserTestColumnsBox.Text = Loc.T("6");
                        laserTestRowsBox.Text = Loc.T("9");
                        laserTestWidthBox.Text = Loc.T("100");
                        laserTestHeightBox.Text = Loc.T("100");
                        laserTestCellSizeBox.Text = Loc.T("10");
                        laserTestCustomGapCheck.IsChecked = false;
                        laserTestCellGapBox.Text = Loc.T("1.2");
                        laserTestSamplePassesBox.Text = Loc.T("1");
                        laserTestSampleAirAssistCheck.IsChecked = true;
                        laserTestFillSpacingBox.Text = Loc.T("0.2");
                        laserTestLabelSpeedBox.Text = Fmt(LaserSpeedUnits.ToDisplayUnit(1800, laserTestSpeedUnit));
                        laserTestLabelPowerBox.Text = Loc.T("10");
                        laserTestOuterCutCheck.IsChecked = true;
                        laserTestOuterCutSpeedBox.Text = Fmt(LaserSpeedUnits.ToDisplayUnit(500, laserTestSpeedUnit));
                        laserTestOuterCutPowerBox.Text = Loc.T("80");
                        laserTestOuterCutPassesBox.Text = Loc.T("1");
                        laserTestOuterCutAirAssistCheck.IsChecked = true;
                        laserTestInformationDefaultCheck.IsChecked = false;
                        laserTestIncludeMachineCheck.IsChecked = true;
                        laserTestIncludeDateCheck.IsChecked = false;
                        laserTestIncludeAirAssistCheck.IsChecked = false;
                        laserTestRememberLastValuesCheck.IsChecked = false;
                        // The remembered values are dropped and the clear button disabled because
                        // there is nothing left to clear.
                        laserTestPreferencesEditor.LastPowerSpeedValues = null;
                        clearRememberedLaserTestButton.IsEnabled = false;
                        // Recomputes dependent control states after all laser-test values and
                        // checks are reset.
                        UpdateLaserTestSideControlState();
                        break;

                    case "startjob":
                        requireFrameBeforeStartCheck.IsChecked = true;
                        showSafetyChecklistCheck.IsChecked = false;
                        // Only the outside-area rule defaults to blocking; four rules default to
                        // warnings and three to off.
                        SelectLaserPreflightRuleMode(outsideAreaPreflightCombo, LaserPreflightRuleMode.Block);
                        SelectLaserPreflightRuleMode(openCutPathsPreflightCombo, LaserPreflightRuleMode.Warning);
                        SelectLaserPreflightRuleMode(tinySegmentsPreflightCombo, LaserPreflightRuleMode.Warning);
                        SelectLaserPreflightRuleMode(duplicatePointsPreflightCombo, LaserPreflightRuleMode.Warning);
                        SelectLaserPreflightRuleMode(redundantPointsPreflightCombo, LaserPreflightRuleMode.Warning);
                        SelectLaserPreflightRuleMode(unsupportedItemsPreflightCombo, LaserPreflightRuleMode.Off);
                        SelectLaserPreflightRuleMode(invalidLayerParametersPreflightCombo, LaserPreflightRuleMode.Off);
                        SelectLaserPreflightRuleMode(rotaryActivePreflightCombo, LaserPreflightRuleMode.Off);
                        break;

                    case "machine":
                        machineWidthBox.Text = Loc.T("400");
                        machineHeightBox.Text = Loc.T("400");
                        machineOriginBox.SelectedIndex = 0;
                        SelectLaserTypeComboBox(settingsLaserTypeBox, "Diodo");
                        // Sets the editor's preferred speed unit back to mm/min; the speed-based
                        // laser-test defaults read this unit when their own section is reset.
                        ApplyPreferredSpeedUnitForEditor("mm/min", false);
                        jobBaudBox.SelectedItem = "115200";
                        PopulatePreferredPortComboBox(preferredPortBox, string.Empty);
                        maxSBox.Text = Loc.T("1000");
                        laserModeBox.SelectedIndex = 0;
                        travelSpeedBox.Text = Loc.T("4500");
                        frameSpeedBox.Text = Loc.T("3000");
                        framePowerBox.Text = Loc.T("1");
                        co2RasterOverscanBox.Text = Loc.T("3");
                        co2FirmwareValidationCheck.IsChecked = true;
                        co2LowPowerFrameCheck.IsChecked = false;
                        airAssistCheck.IsChecked = false;
                        airAssistCommandBox.SelectedIndex = 0;
                        // The command combo is disabled together with air assist being turned off.
                        airAssistCommandBox.IsEnabled = false;
                        homeOnConnectCheck.IsChecked = false;
                        returnHomeAtEndCheck.IsChecked = true;
                        // Runs after the machine values above so the CO2-specific controls match
                        // the restored laser type and checks.
                        RefreshCo2PreferencesEditorState();
                        break;

                    case "connection":
                        autoConnectMachineCheck.IsChecked = false;
                        maintainMachineConnectionCheck.IsChecked = false;
                        rememberLastPortCheck.IsChecked = false;
                        grblResponseTimeoutSecondsBox.Text = Loc.T("12");
                        grblHandshakeTimeoutSecondsBox.Text = Loc.T("12");
                        mirrorFullGCodeStreamCheck.IsChecked = false;
                        break;

                    case "performance":
                        maximumUndoStatesCombo.SelectedIndex = 0;
                        workspaceFrameRateCombo.SelectedIndex = 0;
                        rasterPreviewQualityCombo.SelectedIndex = 0;
                        simplifyCanvasDuringInteractionCheck.IsChecked = false;
                        graphicsCompatibilityModeCheck.IsChecked = false;
                        // The diagnostics text is rebuilt so it reflects current values after the
                        // reset.
                        performanceDiagnosticsText.Text = owner.BuildPerformanceDiagnosticsText();
                        break;

                    case "diagnostics":
                        automaticLogCleanupCheck.IsChecked = false;
                        diagnosticLogRetentionDaysBox.Text = Loc.T("30");
                        diagnosticLogMaximumFolderMbBox.Text = Loc.T("250");
                        // Cleanup is turned off, so this disables the retention and size boxes
                        // even though they now hold defaults.
                        UpdateLogCleanupState();
                        break;

                    case "updates":
                        checkUpdatesOnStartupCheck.IsChecked = true;
                        // Turning the startup check back on changes the mode explanation, so both
                        // update texts are rebuilt.
                        RefreshUpdateTexts();
                        break;
                }
            }
            /// <summary>
            /// Builds one settings section and its navigation button. Calls append in order, so
            /// call order is the on-screen order. A section marked unavailable is skipped entirely:
            /// nothing goes into the map, the content stack or the navigation panel. Repeating a
            /// key replaces the map entry, but both sections and both buttons stay on screen.
            /// </summary>
            internal void AddSection(string key, string title, string subtitle, System.Windows.UIElement content, bool isAvailable = true)
            {
                // The entry links the section to this dialog state and its key; the jump and reset
                // handlers below are attached to it.
                SettingsSectionEntry sectionEntry = new SettingsSectionEntry();
                sectionEntry.scope = this;
                sectionEntry.key = key;
                if (!isAvailable)
                {
                    return;
                }

                sectionEntry.section = CreateSection(title, subtitle, content);
                // The map keeps the last section added for each key.
                sectionMap[sectionEntry.key] = sectionEntry.section;
                contentStack.Children.Add(sectionEntry.section);
                // A reset row is added only when the key is in the resettable set and the
                // section's child is a StackPanel; otherwise the section shows no reset button.
                if (resettableSettingsSections.Contains(sectionEntry.key) && (sectionEntry.section.Child as StackPanel) is StackPanel settingsPanel)
                {
                    SettingsSectionReset resetEntry = new SettingsSectionReset();
                    resetEntry.entry = sectionEntry;
                    Button resetButton = CreateButton("Ripristina questa sezione", false);
                    resetButton.Margin = new System.Windows.Thickness(0, 16, 8, 0);
                    // The status block is kept on the reset entry so its click handler can write a
                    // message next to the button.
                    resetEntry.sectionResetStatus = new TextBlock
                    {
                        Foreground = subtleForeground,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new System.Windows.Thickness(4, 16, 0, 0),
                        TextWrapping = TextWrapping.Wrap
                    };
                    resetButton.Click += new RoutedEventHandler(resetEntry.ResetSectionClicked);
                    // The button and status text are wrapped together and appended after the
                    // section's existing content, so the reset row appears at the bottom of the
                    // section.
                    settingsPanel.Children.Add(new WrapPanel
                    {
                        Children = { resetButton, resetEntry.sectionResetStatus }
                    });
                }

                // Every available section gets a navigation button with the section title, whether
                // or not it can be reset.
                Button navButton = CreateButton(title, false);
                navButton.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                navButton.Margin = new System.Windows.Thickness(0, 0, 0, 8);
                // Clicking the button calls the entry's jump handler, which knows this section and
                // its key.
                navButton.Click += new RoutedEventHandler(sectionEntry.JumpToSectionClicked);
                navPanel.Children.Add(navButton);
            }
        }
    }
}
