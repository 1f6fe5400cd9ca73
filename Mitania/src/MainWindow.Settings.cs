using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mitania.Localization;
using WinForms = System.Windows.Forms;

namespace Mitania;

public partial class MainWindow
{
private sealed partial class SettingsDialogState
{
    /// <summary>
    /// Puts every editor in the dialog back to its default. Nothing is saved and DialogResult is
    /// left alone, so the defaults only take effect if the dialog is later accepted. Numeric text
    /// boxes get their defaults through Loc.T, in the same way as the other localized texts.
    /// </summary>
    private void OnResetSettingsDefaultsClick(object sender, RoutedEventArgs e)
    {
        themeCombo.SelectedIndex = 0;
        showMachineSidebarCheck.IsChecked = false;
        snapByDefaultCheck.IsChecked = true;
        snapEnabledCheck.IsChecked = true;
        snapNodesCheck.IsChecked = true;
        snapEndpointsCheck.IsChecked = true;
        snapCentersCheck.IsChecked = true;
        snapMidpointsCheck.IsChecked = true;
        snapEdgesCheck.IsChecked = false;
        snapIntersectionsCheck.IsChecked = true;
        handleSizeCombo.SelectedIndex = 1;
        rotationHandleDistanceSlider.Value = RotationHandleOffset;
        cornerRadiusHandleDistanceSlider.Value = 7.0;
        curveHandleDistanceSlider.Value = 12.0;
        // The shortcut editor and each top-toolbar visibility check are reset by the editor's own
        // method or by a loop, not one by one, so toolbar entries added later are covered without
        // changing this method.
        shortcutSettingsEditor.ResetToDefaults();
        foreach (CheckBox a2 in topToolbarVisibilityChecks.Values)
        {
            a2.IsChecked = true;
        }
        uiFontScaleSlider.Value = 100.0;
        lineThicknessSlider.Value = 100.0;
        snapStepCombo.SelectedIndex = 1;
        snapToleranceCombo.SelectedIndex = 2;
        showBottomZoomBarCheck.IsChecked = false;
        zoomInSpeedSlider.Value = 20;
        zoomOutSpeedSlider.Value = 20;
        showSafetyChecklistCheck.IsChecked = false;
        // Each preflight rule combo gets its own default mode: outside-area is Block, the geometry
        // checks are Warning, and the unsupported-item, layer-parameter and rotary checks are Off.
        MainWindow.SelectLaserPreflightRuleMode(outsideAreaPreflightCombo, MainWindow.LaserPreflightRuleMode.Block);
        MainWindow.SelectLaserPreflightRuleMode(openCutPathsPreflightCombo, MainWindow.LaserPreflightRuleMode.Warning);
        MainWindow.SelectLaserPreflightRuleMode(tinySegmentsPreflightCombo, MainWindow.LaserPreflightRuleMode.Warning);
        MainWindow.SelectLaserPreflightRuleMode(duplicatePointsPreflightCombo, MainWindow.LaserPreflightRuleMode.Warning);
        MainWindow.SelectLaserPreflightRuleMode(redundantPointsPreflightCombo, MainWindow.LaserPreflightRuleMode.Warning);
        MainWindow.SelectLaserPreflightRuleMode(unsupportedItemsPreflightCombo, MainWindow.LaserPreflightRuleMode.Off);
        MainWindow.SelectLaserPreflightRuleMode(invalidLayerParametersPreflightCombo, MainWindow.LaserPreflightRuleMode.Off);
        MainWindow.SelectLaserPreflightRuleMode(rotaryActivePreflightCombo, MainWindow.LaserPreflightRuleMode.Off);
        projectRecoveryEnabledCheck.IsChecked = true;
        projectRecoveryIdleBox.Text = Loc.T("3");
        projectRecoveryMaximumIntervalBox.Text = Loc.T("30");
        projectRecoveryCopiesBox.Text = Loc.T("3");
        confirmUnsavedChangesCheck.IsChecked = true;
        SelectRecentEntriesCount(maximumRecentProjectsCombo, 10, 10);
        rememberRecentImportedFilesCheck.IsChecked = false;
        SelectRecentEntriesCount(maximumRecentImportedFilesCombo, 10, 10);
        rememberLastFileDialogFoldersCheck.IsChecked = false;
        // Clears any "clear recent list" request made earlier in this dialog session, so resetting
        // also cancels a pending clear of the recent projects and recent imported files.
        clearRecentProjectsRequested = false;
        clearRecentImportedFilesRequested = false;
        recentFilesActionText.Text = Loc.T("Le cartelle preferite esistenti non vengono cancellate dal ripristino dei default.");
        // Runs after the remember and maximum values are set so that the enabled state of the
        // recent-imported-files controls matches the unchecked remember box.
        UpdateRecentImportedFilesState();
        overlayLabelScaleSlider.Value = 100.0;
        showWorkspaceLabelsCheck.IsChecked = true;
        showCreationLabelsCheck.IsChecked = true;
        showResizeLabelsCheck.IsChecked = true;
        showRotationAndRadiusLabelsCheck.IsChecked = true;
        showSnapAndCoordinateLabelsCheck.IsChecked = true;
        showCadMeasurementLabelsCheck.IsChecked = true;
        showConstructionConstraintLabelsCheck.IsChecked = true;
        showLaserPreviewLabelsCheck.IsChecked = true;
        showPinnedMeasurementsCheck.IsChecked = false;
        // Called after all the label category checks are set, so that its enabled-state logic sees
        // the final values.
        UpdateWorkspaceLabelCategoryState();
        showWorkspaceGridCheck.IsChecked = true;
        showWorkspaceMinorGridCheck.IsChecked = true;
        showWorkspaceMajorGridCheck.IsChecked = true;
        // The grid step goes through a helper that takes the value 10 instead of an index, unlike
        // the neighbouring combos that use SelectedIndex.
        SelectWorkspaceGridStep(10);
        workspaceMajorGridEveryCombo.SelectedIndex = 0;
        workspaceGridStyleCombo.SelectedIndex = 0;
        adaptiveWorkspaceGridCheck.IsChecked = false;
        minorGridOpacitySlider.Value = 100.0;
        majorGridOpacitySlider.Value = 100.0;
        linkGridSnapCheck.IsChecked = false;
        showWorkspaceMachineBorderCheck.IsChecked = true;
        workspaceBorderThicknessSlider.Value = 100.0;
        shadeWorkspaceOutsideAreaCheck.IsChecked = true;
        outsideAreaShadeSlider.Value = 100.0;
        SetEditorColor(workspaceMachineAreaColorBox, string.Empty);
        SetEditorColor(workspaceOutsideAreaColorBox, string.Empty);
        SetEditorColor(workspaceMinorGridColorBox, string.Empty);
        SetEditorColor(workspaceMajorGridColorBox, string.Empty);
        SetEditorColor(workspaceBorderColorBox, string.Empty);
        showWorkspaceRulerNumbersCheck.IsChecked = true;
        showWorkspaceRulerTicksCheck.IsChecked = true;
        workspaceRulerSidesCombo.SelectedIndex = 0;
        workspaceRulerTextScaleSlider.Value = 100.0;
        showWorkspaceMachineOriginCheck.IsChecked = false;
        showWorkspaceMachineAxesCheck.IsChecked = false;
        showMachinePositionOnWorkspaceCheck.IsChecked = true;
        showWorkspaceSafetyMarginCheck.IsChecked = false;
        workspaceSafetyMarginBox.Text = Loc.T("5");
        workspaceContextMenuDistanceSlider.Value = 0.0;
        // Refreshes the grid, ruler and workspace editors only after every value they depend on
        // has been assigned above.
        UpdateWorkspaceGridEditorState();
        maximumUndoStatesCombo.SelectedIndex = 0;
        workspaceFrameRateCombo.SelectedIndex = 0;
        rasterPreviewQualityCombo.SelectedIndex = 0;
        simplifyCanvasDuringInteractionCheck.IsChecked = false;
        graphicsCompatibilityModeCheck.IsChecked = false;
        interfaceResolutionProfileCombo.SelectedIndex = 0;
        // Called after the profile index is reset so that the controls that depend on the
        // resolution profile reflect profile 0.
        RefreshInterfaceResolutionEditorState();
        automaticLogCleanupCheck.IsChecked = false;
        diagnosticLogRetentionDaysBox.Text = Loc.T("30");
        diagnosticLogMaximumFolderMbBox.Text = Loc.T("250");
        autoConnectMachineCheck.IsChecked = false;
        maintainMachineConnectionCheck.IsChecked = false;
        rememberLastPortCheck.IsChecked = false;
        grblResponseTimeoutSecondsBox.Text = Loc.T("12");
        grblHandshakeTimeoutSecondsBox.Text = Loc.T("12");
        mirrorFullGCodeStreamCheck.IsChecked = false;
        // These two refreshes come after their source checks (project recovery enabled, automatic
        // log cleanup) were set above, so dependent boxes are enabled or disabled to match.
        UpdateProjectRecoveryEditorState();
        UpdateLogCleanupState();
        machineWidthBox.Text = Loc.T("400");
        machineHeightBox.Text = Loc.T("400");
        machineOriginBox.SelectedIndex = 0;
        MainWindow.SelectLaserTypeComboBox(settingsLaserTypeBox, "Diodo");
        // The speed unit is applied through the editor helper. Its false argument is passed as is,
        // and the helper decides what it does with existing speed values.
        ApplyPreferredSpeedUnitForEditor("mm/min", false);
        jobBaudBox.SelectedItem = "115200";
        maxSBox.Text = Loc.T("1000");
        laserModeBox.SelectedIndex = 0;
        travelSpeedBox.Text = Loc.T("4500");
        frameSpeedBox.Text = Loc.T("3000");
        framePowerBox.Text = Loc.T("1");
        co2RasterOverscanBox.Text = Loc.T("3");
        co2FirmwareValidationCheck.IsChecked = true;
        co2LowPowerFrameCheck.IsChecked = false;
        requireFrameBeforeStartCheck.IsChecked = true;
        airAssistCheck.IsChecked = false;
        airAssistCommandBox.SelectedIndex = 0;
        // Disabled directly because air assist is unchecked just above, and no state-update helper
        // is called for this pair.
        airAssistCommandBox.IsEnabled = false;
        homeOnConnectCheck.IsChecked = false;
        returnHomeAtEndCheck.IsChecked = true;
        svgDpiModeBox.SelectedIndex = 0;
        svgCustomDpiBox.Text = Loc.T("96");
        UpdateSvgCustomDpiEditorState();
        importPlacementCombo.SelectedIndex = 0;
        dxfUnitlessModeCombo.SelectedIndex = 0;
        askForDxfUnitlessCheck.IsChecked = false;
        groupImportedVectorsCheck.IsChecked = true;
        simplifyImportedPathsCheck.IsChecked = false;
        importSimplificationToleranceBox.Text = Loc.T("0.1");
        UpdateImportSimplificationEditorState();
        defaultExportFolderBox.Text = string.Empty;
        rememberLastExportFormatCheck.IsChecked = false;
        exportOnlySelectionCheck.IsChecked = false;
        exportIncludeHiddenCheck.IsChecked = false;
        exportIncludeConstructionCheck.IsChecked = false;
        exportCoordinateDecimalsCombo.SelectedIndex = 3;
        openExportFolderCheck.IsChecked = false;
        laserTestDefaultModeCombo.SelectedIndex = 0;
        laserTestDefaultSizingCombo.SelectedIndex = 0;
        laserTestMinSpeedBox.Text = Loc.T("100");
        laserTestMaxSpeedBox.Text = Loc.T("900");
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
        laserTestLabelSpeedBox.Text = Loc.T("1800");
        laserTestLabelPowerBox.Text = Loc.T("10");
        laserTestOuterCutCheck.IsChecked = true;
        laserTestOuterCutSpeedBox.Text = Loc.T("300");
        laserTestOuterCutPowerBox.Text = Loc.T("80");
        laserTestOuterCutPassesBox.Text = Loc.T("1");
        laserTestOuterCutAirAssistCheck.IsChecked = true;
        laserTestInformationDefaultCheck.IsChecked = false;
        laserTestIncludeMachineCheck.IsChecked = true;
        laserTestIncludeDateCheck.IsChecked = false;
        laserTestIncludeAirAssistCheck.IsChecked = false;
        laserTestRememberLastValuesCheck.IsChecked = false;
        // Forgets the remembered power and speed values and disables the button that clears them,
        // since there is nothing left to clear.
        laserTestPreferencesEditor.LastPowerSpeedValues = null;
        clearRememberedLaserTestButton.IsEnabled = false;
        UpdateLaserTestSideControlState();
        checkUpdatesOnStartupCheck.IsChecked = true;
        // Redraws the update-related texts at the end of the reset, because the startup update
        // check setting changed.
        RefreshUpdateTexts();
    }

    /// <summary>
    /// Puts the owner's UI font scale back to its value when the dialog opened. That scale can
    /// change while the dialog is open. Setting DialogResult to false then ends the modal dialog.
    /// </summary>
    private void OnSettingsCancelClick(object sender, RoutedEventArgs e)
    {
        owner._uiPreferences.UiFontScale = originalDialogFontScale;
        dialog.DialogResult = false;
    }

    /// <summary>
    /// Covers closes that do not go through Cancel, such as the window's close button. A null
    /// DialogResult counts as false, so every close except an accepted one restores the font scale.
    /// After Cancel this runs a second time, which is harmless because it assigns the same value.
    /// </summary>
    private void OnSettingsDialogClosed(object sender, EventArgs e)
    {
        if (!dialog.DialogResult.GetValueOrDefault())
        {
            owner._uiPreferences.UiFontScale = originalDialogFontScale;
        }
    }

    /// <summary>
    /// As an async void handler, any exception that escapes it could not be observed by a caller.
    /// The catch below therefore handles every failure here and records it in the configuration.
    /// </summary>
    private async void OnUpdateNowClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disabling the button and showing the wait cursor stops the user from starting a
            // second update while this one is waiting. The finally block undoes both on every
            // path, including the early returns.
            updateNowButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            // The resolved manifest source is written back into the configuration before the
            // check, so the source actually used is the one saved by the save calls that follow.
            string manifestSource = GetEffectiveUpdateManifestSource(owner._appConfig.Update.ManifestSource);
            owner._appConfig.Update.ManifestSource = manifestSource;
            UpdateCheckResult? updateCheckResult = await owner.CheckForUpdatesAsync(manifestSource);
            // The check result and LastUpdatedUtc are saved even when no update is found, so the
            // status text shown by RefreshUpdateTexts reflects this check.
            owner.ApplyUpdateCheckResultToConfig(updateCheckResult);
            owner._appConfig.LastUpdatedUtc = DateTime.UtcNow;
            owner.SaveAppConfigurationToDisk();
            RefreshUpdateTexts();
            if (!updateCheckResult.IsUpdateAvailable)
            {
                LocalizedMessageBox.Show(dialog, "Vectorforge è già aggiornato.", "Aggiornamento", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // Blank or whitespace notes are replaced with a fixed message. Other notes are trimmed
            // before they go into the confirmation text.
            string notes = (string.IsNullOrWhiteSpace(updateCheckResult.Notes) ? "Nessuna nota di aggiornamento disponibile." : updateCheckResult.Notes.Trim());
            if (LocalizedMessageBox.Show(dialog, Loc.F("È disponibile la versione {0}.\n\nNote aggiornamento:\n{1}\n\nPremi OK per scaricare e installare automaticamente l'aggiornamento.", updateCheckResult.AvailableVersion, notes), "Aggiornamento disponibile", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) != MessageBoxResult.OK)
            {
                return;
            }
            string downloadUrl = updateCheckResult.DownloadUrl.Trim();
            string expectedSha256 = updateCheckResult.ExpectedSha256.Trim();
            // The URL and expected SHA-256 are trimmed first, so stray whitespace from the check
            // result is not passed to the download.
            string packagePath = await owner.DownloadUpdatePackageAsync(downloadUrl, expectedSha256);
            // The package path is saved before looking for the external updater, so a downloaded
            // package stays recorded even if the updater is missing and the method returns early.
            owner._appConfig.Update.LastDownloadedPackagePath = packagePath;
            owner._appConfig.Update.LastStatus = "Pacchetto aggiornamento scaricato e pronto per l'installazione.";
            owner._appConfig.LastUpdatedUtc = DateTime.UtcNow;
            owner.SaveAppConfigurationToDisk();
            RefreshUpdateTexts();
            string externalUpdaterExecutablePath = owner.GetExternalUpdaterExecutablePath();
            // If the updater executable is not next to the application, the user is told where it
            // was expected, and the method stops without closing anything.
            if (!File.Exists(externalUpdaterExecutablePath))
            {
                LocalizedMessageBox.Show(dialog, Loc.F("Updater esterno non trovato in:\n{0}\n\nCopia i file Mitania.Updater.* (exe, dll, runtimeconfig.json, deps.json) accanto a Mitania.exe e riprova.", externalUpdaterExecutablePath), "Aggiornamento", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            owner._appConfig.Update.LastStatus = "Pacchetto scaricato. Avvio updater esterno: se Windows chiede autorizzazione, premi Sì o Esegui comunque.";
            owner.SaveAppConfigurationToDisk();
            RefreshUpdateTexts();
            owner.LaunchExternalUpdater(packagePath, externalUpdaterExecutablePath);
            // Setting DialogResult to true closes the dialog as accepted, so
            // OnSettingsDialogClosed does not restore the font scale. Closing the main window is
            // queued on the dispatcher, so it runs after this handler and the dialog's modal loop
            // have returned.
            dialog.DialogResult = true;
            owner.Dispatcher.BeginInvoke(owner.Close);
        }
        catch (Exception ex)
        {
            // Any failure in the check, the download, the save or the launch ends here. The
            // failure message is saved as the last status with a LastCheckedUtc time, rather than
            // LastUpdatedUtc, and is then shown to the user.
            string failureMessage = owner.BuildUpdateFailureMessage(ex);
            owner._appConfig.Update.LastCheckedUtc = DateTime.UtcNow;
            owner._appConfig.Update.LastStatus = failureMessage;
            owner.SaveAppConfigurationToDisk();
            RefreshUpdateTexts();
            LocalizedMessageBox.Show(dialog, failureMessage, "Aggiornamento non installato", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            updateNowButton.IsEnabled = true;
        }
    }
}
}
