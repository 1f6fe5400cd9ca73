/*
 * Builds, fills and shows the modal settings window of the main window. Each click creates a fresh
 * SettingsDialogState tied to the main window. Its OpenSettings_Click reads the live
 * _uiPreferences, _appConfig and several main-window getters into new controls, and wires handlers
 * that keep dependent controls in step. It then stacks the controls into titled sections beside a
 * category column, with a Reset, Cancel and Apply footer, and blocks in ShowDialog. Sliders,
 * combos and boxes get their starting values before their handlers are attached, so setup raises
 * none of them, and a few flags stop code-driven changes from triggering prompts or profile
 * switches. The remaining members select and apply the interface resolution profile, pick a
 * folder, save the configuration, and turn editor text or indexes into values with clamps and
 * fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Mitania.Licensing;
using Mitania.Localization;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Each click builds a new SettingsDialogState bound to this window, so controls, request flags
    /// and editor copies start fresh on every opening instead of carrying over from a previous
    /// dialog.
    /// </summary>
    private void OpenSettings_Click(object sender, RoutedEventArgs e) => new SettingsDialogState { owner = this }.OpenSettings_Click(sender, e);

    // Factory values of the settings dialog; they match the UiPreferences initializers.
    private const double DefaultRectangleCornerRadiusHandleOffsetPixels = 7.0;
    private const double DefaultCurveHandleOffsetPixels = 12.0;
    private const double DefaultUiFontScale = 1.0;
    private const double MinimumUiFontScale = 1.0;
    /// <summary>
    /// The font scale slider works in percent, so this 1.0 to 1.2 range appears there as 100 to
    /// 120. With ticks every 5 and snapping on, 1.0, 1.05, 1.1, 1.15 and 1.2 are the scales a drag
    /// can land on.
    /// </summary>
    private const double MaximumUiFontScale = 1.2;
    private const double DefaultWorkspaceLineThicknessScale = 1.0;
    private const double DefaultZoomInSpeedPercent = 20.0;
    private const double DefaultZoomOutSpeedPercent = 20.0;
    private const bool DefaultShowBottomZoomBar = false;
    private const double WorkspaceMinorGridDefaultOpacity = 1.0;
    private const double WorkspaceMajorGridDefaultOpacity = 1.0;
    private const double WorkspaceMachineBorderDefaultThickness = 1.0;
    private const double WorkspaceOutsideAreaShadeDefaultIntensity = 1.0;
    // The same ranges the configuration applies when it stores the recovery settings.
    private const int ProjectRecoveryMinimumIdleSeconds = 1;
    private const int ProjectRecoveryMaximumIdleSeconds = 120;
    private const int ProjectRecoveryMinimumMaximumIntervalSeconds = 5;
    private const int ProjectRecoveryMaximumMaximumIntervalSeconds = 600;
    private const int ProjectRecoveryMinimumCopies = 1;
    private const int ProjectRecoveryMaximumCopies = 20;
    // The undo cap GetMaximumUndoStates applies, and the least number of recent entries kept.
    private const int MaximumUndoHistoryStates = 2000;
    private const int RecentItemsMinimumLimit = 1;
    // The same bounds the configuration clamps these preferences to when it is saved.
    private const int DiagnosticLogMinimumRetentionDays = 1;
    private const int DiagnosticLogMaximumRetentionDays = 3650;
    private const int DiagnosticLogMinimumFolderMb = 10;
    private const int DiagnosticLogMaximumFolderMb = 10000;

    private sealed partial class SettingsDialogState
    {
    /// <summary>
    /// Does all of the dialog's setup in one pass: reads preferences and configuration into new
    /// controls, subscribes handlers only after each control holds its starting value, arranges the
    /// controls into section panels, registers the sections and footer buttons, then blocks in
    /// ShowDialog until the window closes. Most controls live in fields of this state because the
    /// handlers wired here, and the other members, read them after this method has moved on.
    /// </summary>
    internal void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        // Puts the slider in a star column that takes the spare width and its value label in an
        // auto-sized column to the right. The label's column is set through the attached
        // Grid.Column property; a WPF element can have only one parent panel, so each slider and
        // label pair can go into one such grid only.
        static Grid MakeHandleDistanceGrid(Slider slider, TextBlock valueText)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(slider);
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(valueText);
            return grid;
        }

        // Same two-column slider-and-label layout, used for the workspace sliders; every call
        // returns a new Grid, since the elements passed in cannot be shared between panels.
        static Grid MakeWorkspaceSliderGrid(Slider slider, TextBlock valueText)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(slider);
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(valueText);
            return grid;
        }

        // The theme is read once here. Every brush picked below depends on this flag, and the
        // brushes kept in fields are shared with the rest of this state, so the whole dialog uses
        // one palette.
        isSettingsLight = owner._uiPreferences.Theme == ThemeMode.Light;
        var dialogBackground = isSettingsLight ? CreateRgbBrush(239, 242, 247) : CreateRgbBrush(22, 26, 30);
        panelBackground = isSettingsLight ? CreateRgbBrush(248, 250, 253) : CreateRgbBrush(29, 34, 40);
        panelBorder = isSettingsLight ? CreateRgbBrush(202, 211, 222) : CreateRgbBrush(50, 57, 68);
        primaryForeground = isSettingsLight ? CreateRgbBrush(27, 34, 44) : CreateRgbBrush(232, 237, 244);
        subtleForeground = isSettingsLight ? CreateRgbBrush(78, 90, 106) : CreateRgbBrush(196, 205, 216);
        inputBackground = isSettingsLight ? Brushes.White : CreateRgbBrush(19, 23, 26);
        inputForeground = isSettingsLight ? CreateRgbBrush(25, 31, 39) : Brushes.White;
        inputBorder = isSettingsLight ? CreateRgbBrush(176, 188, 203) : CreateRgbBrush(57, 66, 77);
        buttonBackground = isSettingsLight ? CreateRgbBrush(230, 235, 242) : CreateRgbBrush(34, 39, 46);
        buttonForeground = isSettingsLight ? CreateRgbBrush(30, 37, 48) : Brushes.White;
        disabledInputBackground = isSettingsLight ? CreateRgbBrush(225, 231, 238) : CreateRgbBrush(31, 37, 43);
        disabledInputForeground = isSettingsLight ? CreateRgbBrush(88, 101, 118) : CreateRgbBrush(218, 224, 232);
        accentBackground = isSettingsLight ? CreateRgbBrush(0, 120, 212) : CreateRgbBrush(15, 74, 132);
        accentBorder = isSettingsLight ? CreateRgbBrush(0, 99, 177) : CreateRgbBrush(31, 112, 185);
        // Both brushes use the same color in each theme but go to different elements: the chrome
        // brush to the header and category borders, the root brush to the footer.
        Brush chromeBorderBrush = isSettingsLight ? CreateRgbBrush(232, 237, 244) : CreateRgbBrush(18, 22, 27);
        Brush dialogRootBackgroundBrush = isSettingsLight ? CreateRgbBrush(232, 237, 244) : CreateRgbBrush(18, 22, 27);

        // The dialog is owned by the main window and opens centered on it; MinWidth and MinHeight
        // stop the two-column layout from being resized below 780 by 620.
        dialog = new Window
        {
            Title = Loc.T("Impostazioni"),
            Owner = owner,
            Width = 860,
            Height = 700,
            MinWidth = 780,
            MinHeight = 620,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.CanResize,
            Background = dialogBackground,
            Foreground = primaryForeground
        };

        themeCombo = CreateComboBox();
        themeCombo.Items.Add(CreateComboItem("Scuro", "dark"));
        themeCombo.Items.Add(CreateComboItem("Chiaro", "light"));
        // Any theme other than Light selects index 0, the dark entry, so the combo always starts
        // with a selection.
        themeCombo.SelectedIndex = owner._uiPreferences.Theme == ThemeMode.Light ? 1 : 0;
        // Recorded before the language combo is built, so it holds the language in force when the
        // dialog opened, whatever the user picks afterwards.
        languageAtDialogOpen = LocalizationService.CurrentLanguageCode;

        languageCombo = CreateComboBox();
        foreach (var language in LocalizationService.AvailableLanguages)
        {
            // Each item carries the language code as its tag. Its Content is then set again to the
            // display name, so the entry reads exactly as AvailableLanguages names it.
            var item = CreateComboItem(language.DisplayName, language.Code);
            item.Content = language.DisplayName;
            languageCombo.Items.Add(item);
        }

        // Pairs each language with its position, takes the first whose code equals the current
        // code ignoring case, and falls back to 0 when none matches. With languages it and en and
        // a current code EN, position 1 is selected; with a current code absent from the list, the
        // first language is selected.
        languageCombo.SelectedIndex = Math.Max(
            0,
            LocalizationService.AvailableLanguages
                .Select((language, index) => new { language.Code, Index = index })
                .FirstOrDefault(item => string.Equals(
                    item.Code,
                    LocalizationService.CurrentLanguageCode,
                    StringComparison.OrdinalIgnoreCase))?.Index ?? 0);

        // Each check box starts from its stored preference; none of the snap boxes gets a handler
        // in this method, so toggling them changes nothing until the dialog's values are read
        // back.
        showMachineSidebarCheck = CreateCheckBox(
            "Mostra pannello macchina nella barra sinistra",
            owner._uiPreferences.ShowMachinePanelInSidebar);
        snapEnabledCheck = CreateCheckBox(
            "Snap CAD attivo",
            owner._uiPreferences.SnapCadEnabled);
        snapByDefaultCheck = CreateCheckBox(
            "Snap alla griglia",
            owner._uiPreferences.SnapToGridByDefault);
        snapNodesCheck = CreateCheckBox(
            "Snap ai nodi",
            owner._uiPreferences.SnapToNodes);
        snapEndpointsCheck = CreateCheckBox(
            "Snap agli endpoint",
            owner._uiPreferences.SnapToEndpoints);
        snapCentersCheck = CreateCheckBox(
            "Snap al centro oggetto",
            owner._uiPreferences.SnapToCenters);
        snapCenterAnchorCheck = CreateCheckBox(
            "Snap punto centrale selezione",
            owner._uiPreferences.SnapCenterAnchor);
        snapMidpointsCheck = CreateCheckBox(
            "Snap ai midpoint",
            owner._uiPreferences.SnapToMidpoints);
        snapEdgesCheck = CreateCheckBox(
            "Snap ai bordi",
            owner._uiPreferences.SnapToEdges);
        snapIntersectionsCheck = CreateCheckBox(
            "Snap alle intersezioni",
            owner._uiPreferences.SnapToIntersections);

        handleSizeCombo = CreateComboBox();
        handleSizeCombo.Items.Add(CreateComboItem("Piccole", "compact"));
        handleSizeCombo.Items.Add(CreateComboItem("Normali", "normal"));
        handleSizeCombo.Items.Add(CreateComboItem("Grandi", "large"));
        // Same mapping as GetSelectionHandleSizeIndex: Compact is 0, Large is 2, and any other
        // mode, Normal included, is 1.
        handleSizeCombo.SelectedIndex = owner._uiPreferences.SelectionHandleSize switch
        {
            SelectionHandleSizeMode.Compact => 0,
            SelectionHandleSizeMode.Large => 2,
            _ => 1
        };

        // The label shows the stored distance rounded to whole pixels, so 23.6 reads as 24 px; the
        // slider below takes the same value clamped to its range.
        rotationHandleDistanceValueText = new TextBlock
        {
            Text = $"{Math.Round(owner._uiPreferences.RotationHandleDistancePixels)} px",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 58.0d,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The stored distance is clamped to the slider range first. Ticks every 2 px with snapping
        // make a drag move in 2 px steps, SmallChange matches that step and LargeChange jumps 10.
        rotationHandleDistanceSlider = new Slider
        {
            Minimum = MinimumRotationHandleDistancePixels,
            Maximum = MaximumRotationHandleDistancePixels,
            Value = Math.Clamp(owner._uiPreferences.RotationHandleDistancePixels, MinimumRotationHandleDistancePixels, MaximumRotationHandleDistancePixels),
            TickFrequency = 2.0,
            IsSnapToTickEnabled = true,
            SmallChange = 2.0,
            LargeChange = 10.0,
            Margin = new Thickness(0.0d, 6.0d, 0.0d, 0.0d),
            VerticalAlignment = VerticalAlignment.Center
        };

        // Subscribed only after Value is set in the initializer, so building the slider does not
        // raise OnRotationHandleDistanceChanged. Every slider in this method follows the same
        // order.
        rotationHandleDistanceSlider.ValueChanged += OnRotationHandleDistanceChanged;

        cornerRadiusHandleDistanceValueText = new TextBlock
        {
            Text = $"{Math.Round(owner._uiPreferences.RectangleCornerRadiusHandleDistancePixels)} px",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 58.0d,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Finer than the other two handle sliders: ticks, snapping and small steps are 1 px, large
        // steps 5 px.
        cornerRadiusHandleDistanceSlider = new Slider
        {
            Minimum = MinimumRectangleCornerRadiusHandleDistancePixels,
            Maximum = MaximumRectangleCornerRadiusHandleDistancePixels,
            Value = Math.Clamp(
                owner._uiPreferences.RectangleCornerRadiusHandleDistancePixels,
                MinimumRectangleCornerRadiusHandleDistancePixels,
                MaximumRectangleCornerRadiusHandleDistancePixels),
            TickFrequency = 1.0,
            IsSnapToTickEnabled = true,
            SmallChange = 1.0,
            LargeChange = 5.0,
            Margin = new Thickness(0.0d, 6.0d, 0.0d, 0.0d),
            VerticalAlignment = VerticalAlignment.Center
        };

        cornerRadiusHandleDistanceSlider.ValueChanged += OnCornerRadiusHandleDistanceChanged;

        curveHandleDistanceValueText = new TextBlock
        {
            Text = $"{Math.Round(owner._uiPreferences.CurveHandleDistancePixels)} px",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 58.0d,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        curveHandleDistanceSlider = new Slider
        {
            Minimum = MinimumCurveHandleDistancePixels,
            Maximum = MaximumCurveHandleDistancePixels,
            Value = Math.Clamp(owner._uiPreferences.CurveHandleDistancePixels, MinimumCurveHandleDistancePixels, MaximumCurveHandleDistancePixels),
            TickFrequency = 2.0,
            IsSnapToTickEnabled = true,
            SmallChange = 2.0,
            LargeChange = 10.0,
            Margin = new Thickness(0.0d, 6.0d, 0.0d, 0.0d),
            VerticalAlignment = VerticalAlignment.Center
        };

        curveHandleDistanceSlider.ValueChanged += OnCurveHandleDistanceChanged;

        // The scale is a factor and the label shows it in percent, so 1.1 reads as 110%.
        uiFontScaleValueText = new TextBlock
        {
            Text = $"{Math.Round(owner.GetUiFontScale() * 100.0d)}%",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 52.0d,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The 100 to 120 range is MinimumUiFontScale to MaximumUiFontScale in percent; the
        // starting value is the current scale rounded, so 1.073 sets the slider to 107.
        uiFontScaleSlider = new Slider
        {
            Minimum = 100.0d,
            Maximum = 120.0d,
            Value = Math.Round(owner.GetUiFontScale() * 100.0d),
            TickFrequency = 5.0d,
            IsSnapToTickEnabled = true,
            SmallChange = 5.0d,
            LargeChange = 10.0d,
            Margin = new Thickness(0.0d, 8.0d, 0.0d, 0.0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Read again from GetUiFontScale instead of from the slider, so it keeps the exact factor
        // in force at opening, such as 1.073, not the rounded 107 the slider holds.
        originalDialogFontScale = owner.GetUiFontScale();

        uiFontScaleSlider.ValueChanged += OnUiFontScaleChanged;

        lineThicknessValueText = new TextBlock
        {
            Text = $"{Math.Round(owner.GetWorkspaceLineThicknessScale() * 100.0d)}%",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 52.0d,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Line thickness is a factor shown in percent: the slider covers 0.5 to 2.5 times in ticks
        // of 10, and a factor of 1.5 sets it at 150.
        lineThicknessSlider = new Slider
        {
            Minimum = 50.0d,
            Maximum = 250.0d,
            Value = Math.Round(owner.GetWorkspaceLineThicknessScale() * 100.0d),
            TickFrequency = 10.0d,
            IsSnapToTickEnabled = true,
            SmallChange = 10.0d,
            LargeChange = 25.0d,
            Margin = new Thickness(0.0d, 8.0d, 0.0d, 0.0d),
            VerticalAlignment = VerticalAlignment.Center
        };

        lineThicknessSlider.ValueChanged += OnLineThicknessChanged;

        snapStepCombo = CreateComboBox();
        // Snap steps are listed from coarse to fine, and each item's tag is the step itself, so
        // the numeric step stays with the entry independently of how FormatSnapStep writes the
        // label.
        foreach (var step in new double[] { 20.0, 10.0, 5.0, 2.0, 1.0, 0.5, 0.1 })
        {
            snapStepCombo.Items.Add(CreateComboItem(FormatSnapStep(step), step));
        }

        // The same seven values are searched again for the stored step, allowing 0.001 of drift. A
        // stored 0.5 picks index 5, while an off-list step such as 3 falls back to index 1, the 10
        // step. This array must stay in the same order as the combo items above, or the index
        // would point at a different step.
        var snapStepIndex = new[] { 20.0, 10.0, 5.0, 2.0, 1.0, 0.5, 0.10 }
            .ToList()
            .FindIndex(value => Math.Abs(value - owner._uiPreferences.GridSnapStep) < 0.001);
        snapStepCombo.SelectedIndex = snapStepIndex < 0 ? 1 : snapStepIndex;

        snapToleranceCombo = CreateComboBox();
        // Tolerance presets are screen pixels and each item's tag holds its pixel value; the
        // selection is chosen just below.
        foreach (var pixels in new double[] { 4.0, 8.0, 12.0, 16.0, 24.0 })
        {
            snapToleranceCombo.Items.Add(CreateComboItem(FormatSnapPixels(pixels), pixels));
        }

        // SnapToleranceMm holds screen pixels, like the presets: 8 selects the second preset. If
        // the value lands more than 0.001 px from every preset, the selection falls back to
        // index 2, which is 12 px.
        var snapTolerancePixels = owner._uiPreferences.SnapToleranceMm;
        var snapToleranceIndex = new[] { 4.0, 8.0, 12.0, 16.0, 24.0 }
            .ToList()
            .FindIndex(value => Math.Abs(value - snapTolerancePixels) < 0.001);
        snapToleranceCombo.SelectedIndex = snapToleranceIndex < 0 ? 2 : snapToleranceIndex;

        // Zoom steps are shown and edited as percentages held between 5 and 100: a stored 150
        // appears as 100% and a stored 2 as 5%. Label and slider clamp separately but to the same
        // range, so they agree.
        zoomInSpeedValueText = new TextBlock
        {
            Text = $"{Math.Round(Math.Clamp(owner._uiPreferences.ZoomInStepPercent, 5.0d, 100.0d))}%",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 52.0d,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        zoomInSpeedSlider = new Slider
        {
            Minimum = 5.0d,
            Maximum = 100.0d,
            Value = Math.Clamp(owner._uiPreferences.ZoomInStepPercent, 5.0d, 100.0d),
            TickFrequency = 5.0d,
            IsSnapToTickEnabled = true,
            SmallChange = 5.0d,
            LargeChange = 10.0d,
            Margin = new Thickness(0.0d, 8.0d, 0.0d, 0.0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        zoomInSpeedSlider.ValueChanged += OnZoomInSpeedChanged;

        zoomOutSpeedValueText = new TextBlock
        {
            Text = $"{Math.Round(Math.Clamp(owner._uiPreferences.ZoomOutStepPercent, 5.0d, 100.0d))}%",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 52.0d,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        zoomOutSpeedSlider = new Slider
        {
            Minimum = 5.0d,
            Maximum = 100.0d,
            Value = Math.Clamp(owner._uiPreferences.ZoomOutStepPercent, 5.0d, 100.0d),
            TickFrequency = 5.0d,
            IsSnapToTickEnabled = true,
            SmallChange = 5.0d,
            LargeChange = 10.0d,
            Margin = new Thickness(0.0d, 8.0d, 0.0d, 0.0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        zoomOutSpeedSlider.ValueChanged += OnZoomOutSpeedChanged;

        // One combo per pre-job rule, each starting at that rule's stored mode; the reset button
        // further down rewrites these modes and selects them again in the same combos.
        outsideAreaPreflightCombo = CreatePreflightRuleCombo(owner._uiPreferences.PreflightOutsideMachineAreaMode);
        openCutPathsPreflightCombo = CreatePreflightRuleCombo(owner._uiPreferences.PreflightOpenCutPathsMode);
        tinySegmentsPreflightCombo = CreatePreflightRuleCombo(owner._uiPreferences.PreflightTinySegmentsMode);
        duplicatePointsPreflightCombo = CreatePreflightRuleCombo(owner._uiPreferences.PreflightDuplicatePointsMode);
        redundantPointsPreflightCombo = CreatePreflightRuleCombo(owner._uiPreferences.PreflightRemovedRedundantPointsMode);
        unsupportedItemsPreflightCombo = CreatePreflightRuleCombo(owner._uiPreferences.PreflightUnsupportedItemsMode);
        invalidLayerParametersPreflightCombo = CreatePreflightRuleCombo(owner._uiPreferences.PreflightInvalidLayerParametersMode);
        rotaryActivePreflightCombo = CreatePreflightRuleCombo(owner._uiPreferences.PreflightRotaryActiveMode);
        showSafetyChecklistCheck = CreateCheckBox(
            "Mostra checklist di sicurezza nella finestra Avvia lavoro",
            owner._uiPreferences.ShowSafetyChecklistInStartJobWindow);
        projectRecoveryEnabledCheck = CreateCheckBox(
            "Autosalvataggio e recupero sessione attivi",
            owner._uiPreferences.ProjectRecoveryEnabled);
        // Recovery numbers are written as plain integers in invariant culture, so they read back
        // with an invariant integer parser such as ReadInterval whatever the system's number
        // format.
        projectRecoveryIdleBox = CreateTextBox(owner._uiPreferences.ProjectRecoveryIdleSeconds.ToString(CultureInfo.InvariantCulture));
        projectRecoveryMaximumIntervalBox = CreateTextBox(
            owner._uiPreferences.ProjectRecoveryMaximumIntervalSeconds.ToString(
                CultureInfo.InvariantCulture));
        projectRecoveryCopiesBox = CreateTextBox(
            owner._uiPreferences.ProjectRecoveryCopiesToKeep.ToString(
                CultureInfo.InvariantCulture));
        confirmUnsavedChangesCheck = CreateCheckBox(
            "Chiedi se salvare le modifiche prima di chiudere",
            owner._uiPreferences.ConfirmUnsavedChangesOnClose);

        // Both recent-entry combos get the same six presets, 5 to 50, with the count as each
        // item's tag. SelectRecentEntriesCount then picks the entry for each stored count, with 10
        // as its third argument.
        maximumRecentProjectsCombo = CreateComboBox();
        maximumRecentImportedFilesCombo = CreateComboBox();
        foreach (var count in new[] { 5, 10, 15, 20, 30, 50 })
        {
            maximumRecentProjectsCombo.Items.Add(CreateComboItem(
                count.ToString(CultureInfo.InvariantCulture), count));
            maximumRecentImportedFilesCombo.Items.Add(CreateComboItem(
                count.ToString(CultureInfo.InvariantCulture), count));
        }

        SelectRecentEntriesCount(maximumRecentProjectsCombo, owner._uiPreferences.MaximumRecentProjects, 10);
        SelectRecentEntriesCount(maximumRecentImportedFilesCombo, owner._uiPreferences.MaximumRecentImportedFiles, 10);
        rememberRecentImportedFilesCheck = CreateCheckBox(
            "Ricorda i file importati recenti",
            owner._uiPreferences.RememberRecentImportedFiles);
        rememberLastFileDialogFoldersCheck = CreateCheckBox(
            "Ricorda l'ultima cartella usata per progetti, import e G-code",
            owner._uiPreferences.RememberLastFileDialogFolders);
        // Builds a separate list for the favorite-folders editor: blank entries are dropped,
        // repeats that differ only in case keep their first spelling, and at most
        // MaximumFavoriteFolders remain. Folders A, a, a blank and B become A and B.
        favoriteFoldersEditor = owner._appConfig.FavoriteFolders
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaximumFavoriteFolders)
            .ToList();
        // Clearing the recent lists is only requested through the buttons further down; both flags
        // start false on every opening.
        clearRecentProjectsRequested = false;
        clearRecentImportedFilesRequested = false;
        overlayLabelScaleValueText = new TextBlock
        {
            Text = $"{Math.Round(owner.GetWorkspaceOverlayLabelScale() * 100.0d)}%",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 52.0d,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Overlay label scale spans 75% to 175% in steps of 5, starting at the current factor
        // times 100, rounded.
        overlayLabelScaleSlider = new Slider
        {
            Minimum = 75.0d,
            Maximum = 175.0d,
            Value = Math.Round(owner.GetWorkspaceOverlayLabelScale() * 100.0d),
            TickFrequency = 5.0d,
            IsSnapToTickEnabled = true,
            SmallChange = 5.0d,
            LargeChange = 10.0d,
            Margin = new Thickness(0.0d, 8.0d, 0.0d, 0.0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        overlayLabelScaleSlider.ValueChanged += OnOverlayLabelScaleChanged;

        showWorkspaceLabelsCheck = CreateCheckBox(
            "Mostra etichette operative sul canvas",
            owner._uiPreferences.ShowWorkspaceLabels);
        showCreationLabelsCheck = CreateCheckBox(
            "Creazione forme · larghezza, altezza, lunghezza e angolo",
            owner._uiPreferences.ShowCreationLabels);
        showResizeLabelsCheck = CreateCheckBox(
            "Ridimensionamento · misure W/H e proporzioni",
            owner._uiPreferences.ShowResizeLabels);
        showRotationAndRadiusLabelsCheck = CreateCheckBox(
            "Rotazione e raggi · angolo e raggio degli spigoli",
            owner._uiPreferences.ShowRotationAndRadiusLabels);
        showSnapAndCoordinateLabelsCheck = CreateCheckBox(
            "Snap e coordinate · tipo di aggancio e posizione X/Y",
            owner._uiPreferences.ShowSnapAndCoordinateLabels);
        showCadMeasurementLabelsCheck = CreateCheckBox(
            "Misurazioni e quote CAD",
            owner._uiPreferences.ShowCadMeasurementLabels);
        showConstructionConstraintLabelsCheck = CreateCheckBox(
            "Costruzioni e vincoli CAD",
            owner._uiPreferences.ShowConstructionConstraintLabels);
        showLaserPreviewLabelsCheck = CreateCheckBox(
            "Anteprima laser · ordine e sigle INT / EXT / OPEN",
            owner._uiPreferences.ShowLaserPreviewLabels);
        showPinnedMeasurementsCheck = CreateCheckBox(
            "Quote fissate sempre visibili",
            owner._uiPreferences.ShowPinnedMeasurementLabels);
        showWorkspaceGridCheck = CreateCheckBox("Mostra griglia", owner._uiPreferences.ShowWorkspaceGrid);
        showWorkspaceMinorGridCheck = CreateCheckBox("Griglia secondaria", owner._uiPreferences.ShowWorkspaceMinorGrid);
        showWorkspaceMajorGridCheck = CreateCheckBox("Griglia principale", owner._uiPreferences.ShowWorkspaceMajorGrid);
        adaptiveWorkspaceGridCheck = CreateCheckBox(
            "Densità adattiva allo zoom",
            owner._uiPreferences.WorkspaceAdaptiveGridDensity);
        linkGridSnapCheck = CreateCheckBox(
            "Collega il passo dello snap alla griglia visiva",
            owner._uiPreferences.LinkGridSnapToVisualGrid);
        // The pointer distance is loaded on demand, so this call has to come before the label and
        // slider read _workspaceContextMenuPointerDistancePixels.
        owner.EnsureWorkspaceContextMenuPointerDistanceLoaded();
        workspaceContextMenuDistanceValueText = new TextBlock
        {
            Text = FormatWorkspaceContextMenuPointerDistance(owner._workspaceContextMenuPointerDistancePixels),
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 58.0d,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The distance runs from 0 to 200 px in 5 px ticks. The field's value is passed in
        // unclamped; RangeBase coerces anything outside Minimum and Maximum, while the label above
        // shows the raw field.
        workspaceContextMenuDistanceSlider = new Slider
        {
            Minimum = 0.0,
            Maximum = 200.0,
            Value = owner._workspaceContextMenuPointerDistancePixels,
            TickFrequency = 5.0,
            IsSnapToTickEnabled = true,
            SmallChange = 5.0,
            LargeChange = 20.0,
            Margin = new Thickness(0.0d, 6.0d, 0.0d, 0.0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        workspaceContextMenuDistanceSlider.ValueChanged += OnWorkspaceContextMenuDistanceChanged;
        // Visual grid steps are listed fine to coarse, the opposite order of the snap-step combo;
        // SelectWorkspaceGridStep picks the stored one.
        workspaceGridStepCombo = CreateComboBox();
        foreach (var step in new double[] { 1.0, 2.0, 5.0, 10.0, 20.0 })
        {
            workspaceGridStepCombo.Items.Add(CreateComboItem(FormatSnapStep(step), step));
        }
        SelectWorkspaceGridStep(owner._uiPreferences.WorkspaceGridStepMm);
        workspaceMajorGridEveryCombo = CreateComboBox();
        foreach (var divisions in new[] { 5, 10 })
        {
            workspaceMajorGridEveryCombo.Items.Add(CreateComboItem($"Ogni {divisions} divisioni", divisions));
        }
        // Only a stored 10 selects the second entry; any other value, including invalid ones,
        // shows as every 5 divisions.
        workspaceMajorGridEveryCombo.SelectedIndex = owner._uiPreferences.WorkspaceMajorGridEvery == 10 ? 1 : 0;
        workspaceGridStyleCombo = CreateComboBox();
        workspaceGridStyleCombo.Items.Add(CreateComboItem("Linee", WorkspaceGridVisualStyle.Lines));
        workspaceGridStyleCombo.Items.Add(CreateComboItem("Punti", WorkspaceGridVisualStyle.Dots));
        workspaceGridStyleCombo.Items.Add(CreateComboItem("Crocini", WorkspaceGridVisualStyle.Crosses));
        workspaceGridStyleCombo.SelectedIndex = owner._uiPreferences.WorkspaceGridStyle switch
        {
            WorkspaceGridVisualStyle.Dots => 1,
            WorkspaceGridVisualStyle.Crosses => 2,
            _ => 0
        };
        // Opacity is stored as a fraction and edited in percent. The fraction is clamped to 0 to 1
        // before scaling, so 0.35 shows 35% and sets the slider at 35, while 1.4 shows 100%.
        minorGridOpacityValueText = new TextBlock
        {
            Text = $"{Math.Round(Math.Clamp(owner._uiPreferences.WorkspaceMinorGridOpacity, 0.0, 1.0) * 100.0)}%",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 48.0d,
            TextAlignment = TextAlignment.Center
        };
        minorGridOpacitySlider = new Slider
        {
            Minimum = 0.0,
            Maximum = 100.0,
            Value = Math.Round(Math.Clamp(owner._uiPreferences.WorkspaceMinorGridOpacity, 0.0, 1.0) * 100.0),
            TickFrequency = 5.0,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(0.0d, 6.0d, 0.0d, 0.0d)
        };
        minorGridOpacitySlider.ValueChanged += OnMinorGridOpacityChanged;
        majorGridOpacityValueText = new TextBlock
        {
            Text = $"{Math.Round(Math.Clamp(owner._uiPreferences.WorkspaceMajorGridOpacity, 0.0, 1.0) * 100.0)}%",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 48.0d,
            TextAlignment = TextAlignment.Center
        };
        majorGridOpacitySlider = new Slider
        {
            Minimum = 0.0,
            Maximum = 100.0,
            Value = Math.Round(Math.Clamp(owner._uiPreferences.WorkspaceMajorGridOpacity, 0.0, 1.0) * 100.0),
            TickFrequency = 5.0,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(0.0d, 6.0d, 0.0d, 0.0d)
        };
        majorGridOpacitySlider.ValueChanged += OnMajorGridOpacityChanged;
        showWorkspaceMachineBorderCheck = CreateCheckBox(
            "Mostra bordo area macchina",
            owner._uiPreferences.ShowWorkspaceMachineBorder);
        // Border thickness is held to 0.5 to 4.0 and scaled by 100: a stored 1.25 appears as 125%
        // and a stored 6 as 400%.
        workspaceBorderThicknessValueText = new TextBlock
        {
            Text = $"{Math.Round(Math.Clamp(owner._uiPreferences.WorkspaceMachineBorderThickness, 0.5, 4.0) * 100.0)}%",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 48.0d,
            TextAlignment = TextAlignment.Center
        };
        workspaceBorderThicknessSlider = new Slider
        {
            Minimum = 50.0,
            Maximum = 400.0,
            Value = Math.Round(Math.Clamp(owner._uiPreferences.WorkspaceMachineBorderThickness, 0.5, 4.0) * 100.0),
            TickFrequency = 10.0,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(0.0d, 6.0d, 0.0d, 0.0d)
        };
        workspaceBorderThicknessSlider.ValueChanged += OnWorkspaceBorderThicknessChanged;
        shadeWorkspaceOutsideAreaCheck = CreateCheckBox(
            "Oscura area esterna al tavolo",
            owner._uiPreferences.ShadeWorkspaceOutsideArea);
        outsideAreaShadeValueText = new TextBlock
        {
            Text = $"{Math.Round(Math.Clamp(owner._uiPreferences.WorkspaceOutsideAreaShadeIntensity, 0.0, 1.0) * 100.0)}%",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 48.0d,
            TextAlignment = TextAlignment.Center
        };
        outsideAreaShadeSlider = new Slider
        {
            Minimum = 0.0,
            Maximum = 100.0,
            Value = Math.Round(Math.Clamp(owner._uiPreferences.WorkspaceOutsideAreaShadeIntensity, 0.0, 1.0) * 100.0),
            TickFrequency = 5.0,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(0.0d, 6.0d, 0.0d, 0.0d)
        };
        outsideAreaShadeSlider.ValueChanged += OnOutsideAreaShadeChanged;
        // Maps each color text box to its swatch and automatic brush. It is created empty for this
        // dialog before the five color editors below are built.
        workspaceColorEditors = new Dictionary<TextBox, (Border Swatch, Brush DefaultBrush)>();
        workspaceMachineAreaColorBox = CreateTextBox(owner._uiPreferences.WorkspaceMachineAreaColorHex);
        workspaceOutsideAreaColorBox = CreateTextBox(owner._uiPreferences.WorkspaceOutsideAreaColorHex);
        workspaceMinorGridColorBox = CreateTextBox(owner._uiPreferences.WorkspaceMinorGridColorHex);
        workspaceMajorGridColorBox = CreateTextBox(owner._uiPreferences.WorkspaceMajorGridColorHex);
        workspaceBorderColorBox = CreateTextBox(owner._uiPreferences.WorkspaceBorderColorHex);
        // Per-theme automatic colors, one for each editor: table, outside area, minor grid, major
        // grid and border each get a different brush.
        var workspaceColorDefaultBackground = isSettingsLight
            ? CreateRgbBrush(244, 247, 250)
            : CreateRgbBrush(31, 37, 44);
        var workspaceColorDefaultBorder = isSettingsLight ? CreateRgbBrush(226, 231, 237) : CreateRgbBrush(13, 17, 22);
        var workspaceColorDefaultForeground = isSettingsLight ? CreateRgbBrush(118, 131, 148) : CreateRgbBrush(151, 165, 184);
        var workspaceColorDefaultForegroundLight = isSettingsLight ? CreateRgbBrush(91, 106, 125) : CreateRgbBrush(173, 187, 206);
        var workspaceColorDefaultForegroundDark = isSettingsLight ? CreateRgbBrush(78, 94, 113) : CreateRgbBrush(190, 207, 232);
        var machineAreaColorEditor = CreateColorEditor(
            workspaceMachineAreaColorBox,
            workspaceColorDefaultBackground);
        var outsideAreaColorEditor = CreateColorEditor(
            workspaceOutsideAreaColorBox,
            workspaceColorDefaultBorder);
        var minorGridColorEditor = CreateColorEditor(
            workspaceMinorGridColorBox,
            workspaceColorDefaultForeground);
        var majorGridColorEditor = CreateColorEditor(
            workspaceMajorGridColorBox,
            workspaceColorDefaultForegroundLight);
        var borderColorEditor = CreateColorEditor(
            workspaceBorderColorBox,
            workspaceColorDefaultForegroundDark);
        showWorkspaceRulerNumbersCheck = CreateCheckBox(
            "Mostra numeri dei righelli",
            owner._uiPreferences.ShowWorkspaceRulerNumbers);
        showWorkspaceRulerTicksCheck = CreateCheckBox(
            "Mostra tacche dei righelli",
            owner._uiPreferences.ShowWorkspaceRulerTicks);
        workspaceRulerSidesCombo = CreateComboBox();
        workspaceRulerSidesCombo.Items.Add(CreateComboItem("Tutti e quattro i bordi", WorkspaceRulerSides.All));
        workspaceRulerSidesCombo.Items.Add(CreateComboItem("Alto e sinistra", WorkspaceRulerSides.TopAndLeft));
        workspaceRulerSidesCombo.Items.Add(CreateComboItem("Basso e destra", WorkspaceRulerSides.BottomAndRight));
        workspaceRulerSidesCombo.SelectedIndex = owner._uiPreferences.WorkspaceRulerSides switch
        {
            WorkspaceRulerSides.TopAndLeft => 1,
            WorkspaceRulerSides.BottomAndRight => 2,
            _ => 0
        };
        // Ruler text scale is clamped to 0.7 to 1.8 and shown as 70% to 180%; a stored 2.0
        // therefore starts at 180.
        workspaceRulerTextScaleValueText = new TextBlock
        {
            Text = $"{Math.Round(Math.Clamp(owner._uiPreferences.WorkspaceRulerTextScale, 0.7, 1.8) * 100.0)}%",
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 48.0d,
            TextAlignment = TextAlignment.Center
        };
        workspaceRulerTextScaleSlider = new Slider
        {
            Minimum = 70.0,
            Maximum = 180.0,
            Value = Math.Round(Math.Clamp(owner._uiPreferences.WorkspaceRulerTextScale, 0.7, 1.8) * 100.0),
            TickFrequency = 5.0,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(0.0d, 6.0d, 0.0d, 0.0d)
        };
        workspaceRulerTextScaleSlider.ValueChanged += WorkspaceTextScaleSlider_ValueChanged;
        showWorkspaceMachineOriginCheck = CreateCheckBox(
            "Mostra origine macchina",
            owner._uiPreferences.ShowWorkspaceMachineOrigin);
        showWorkspaceMachineAxesCheck = CreateCheckBox(
            "Mostra assi X/Y",
            owner._uiPreferences.ShowWorkspaceMachineAxes);
        showMachinePositionOnWorkspaceCheck = CreateCheckBox(
            "Mostra posizione testa laser sulla griglia",
            owner._uiPreferences.ShowMachinePositionOnWorkspace);
        showWorkspaceSafetyMarginCheck = CreateCheckBox(
            "Mostra margine di sicurezza",
            owner._uiPreferences.ShowWorkspaceSafetyMargin);
        // The margin is clamped to 0 to 1000 mm and written with up to three decimals in invariant
        // culture: 2.5 gives 2.5, 1.23456 gives 1.235 and a negative value gives 0.
        workspaceSafetyMarginBox = CreateTextBox(
            Math.Clamp(owner._uiPreferences.WorkspaceSafetyMarginMm, 0.0d, 1000.0d)
                .ToString("0.###", CultureInfo.InvariantCulture));
        maximumUndoStatesCombo = CreateComboBox();
        // Tag 0 stands for no limit; the five presets follow with their counts as tags.
        maximumUndoStatesCombo.Items.Add(CreateComboItem("Illimitata - comportamento attuale", 0));
        foreach (var states in new[] { 50, 100, 200, 500, 1000 })
        {
            maximumUndoStatesCombo.Items.Add(CreateComboItem($"Ultime {states} modifiche", states));
        }

        // The stored limit is clamped to 0 to 2000 before matching. A limit of 0 counts as found
        // at once, because index 0, selected just below, already carries it.
        var maximumUndoStates = Math.Clamp(owner._uiPreferences.MaximumUndoStates, 0, 2000);
        maximumUndoStatesCombo.SelectedIndex = 0;
        var foundMaximumUndoState = maximumUndoStates == 0;
        // Looks for an item whose int tag equals the limit; items without an int tag are skipped,
        // and the first match wins.
        for (var index = 0; index < maximumUndoStatesCombo.Items.Count; index++)
        {
            if (maximumUndoStatesCombo.Items[index] is not ComboBoxItem item || item.Tag is not int value)
            {
                continue;
            }

            if (value == maximumUndoStates)
            {
                maximumUndoStatesCombo.SelectedIndex = index;
                foundMaximumUndoState = true;
                break;
            }
        }

        // A limit that no preset carries gets its own entry at the end, so the combo always shows
        // the stored value. A stored 300 adds a 300 entry and selects it; a stored 2500, clamped
        // to 2000, does the same with 2000.
        if (!foundMaximumUndoState)
        {
            maximumUndoStatesCombo.Items.Add(CreateComboItem(
                $"Ultime {maximumUndoStates} modifiche - personalizzato",
                maximumUndoStates));
            maximumUndoStatesCombo.SelectedIndex = maximumUndoStatesCombo.Items.Count - 1;
        }

        workspaceFrameRateCombo = CreateComboBox();
        workspaceFrameRateCombo.Items.Add(CreateComboItem("Illimitato - comportamento attuale", 0));
        workspaceFrameRateCombo.Items.Add(CreateComboItem("60 FPS", 60));
        workspaceFrameRateCombo.Items.Add(CreateComboItem("30 FPS", 30));
        workspaceFrameRateCombo.Items.Add(CreateComboItem("20 FPS", 20));
        // Unlimited is the starting selection, and a stored limit matching none of 0, 60, 30 or 20
        // leaves it there. GetWorkspaceFrameRateLimit is called again for each item compared.
        workspaceFrameRateCombo.SelectedIndex = 0;
        for (var index = 0; index < workspaceFrameRateCombo.Items.Count; index++)
        {
            if (workspaceFrameRateCombo.Items[index] is ComboBoxItem item
                && item.Tag is int value
                && value == owner.GetWorkspaceFrameRateLimit())
            {
                workspaceFrameRateCombo.SelectedIndex = index;
                break;
            }
        }

        rasterPreviewQualityCombo = CreateComboBox();
        rasterPreviewQualityCombo.Items.Add(CreateComboItem("Bilanciata - comportamento attuale", WorkspaceRasterPreviewQuality.Balanced));
        rasterPreviewQualityCombo.Items.Add(CreateComboItem("Alta", WorkspaceRasterPreviewQuality.High));
        rasterPreviewQualityCombo.Items.Add(CreateComboItem("Rapida", WorkspaceRasterPreviewQuality.Fast));
        rasterPreviewQualityCombo.SelectedIndex = owner._uiPreferences.RasterPreviewQuality switch
        {
            WorkspaceRasterPreviewQuality.High => 1,
            WorkspaceRasterPreviewQuality.Fast => 2,
            _ => 0
        };
        simplifyCanvasDuringInteractionCheck = CreateCheckBox(
            "Semplifica il canvas durante spostamento, rotazione e ridimensionamento",
            owner._uiPreferences.SimplifyCanvasDuringInteraction);
        graphicsCompatibilityModeCheck = CreateCheckBox(
            "Modalità compatibilità grafica (rendering software)",
            owner._uiPreferences.GraphicsCompatibilityMode);
        compactInterfaceModeCheck = CreateCheckBox(
            "Modalità schermo piccolo",
            owner._uiPreferences.CompactInterfaceMode);
        // Entries in order: Auto, Manual, then one per resolution preset, each tagged with its
        // profile id.
        interfaceResolutionProfileCombo = CreateComboBox();
        interfaceResolutionProfileCombo.Items.Add(CreateComboItem(
            "Auto - rileva risoluzione Windows",
            InterfaceResolutionProfileAuto));
        interfaceResolutionProfileCombo.Items.Add(CreateComboItem(
            "Manuale - usa solo la spunta sotto",
            InterfaceResolutionProfileManual));
        foreach (var preset in InterfaceResolutionPresets)
        {
            interfaceResolutionProfileCombo.Items.Add(CreateComboItem(
                preset.Label,
                preset.Id));
        }

        // The stored profile is normalized first, then matched to the item tags by exact ordinal
        // comparison; a profile that no item carries leaves Auto selected.
        var selectedInterfaceResolutionProfile = NormalizeInterfaceResolutionProfile(
            owner._uiPreferences.InterfaceResolutionProfile);
        interfaceResolutionProfileCombo.SelectedIndex = 0;
        for (var index = 0; index < interfaceResolutionProfileCombo.Items.Count; index++)
        {
            if (interfaceResolutionProfileCombo.Items[index] is ComboBoxItem item
                && item.Tag is string profile
                && string.Equals(
                    profile,
                    selectedInterfaceResolutionProfile,
                    StringComparison.Ordinal))
            {
                interfaceResolutionProfileCombo.SelectedIndex = index;
                break;
            }
        }

        // Describes the current Windows display once, at opening; interfaceResolutionResultText
        // just below is created without text.
        currentWindowsResolutionText = new TextBlock
        {
            Text = owner.BuildCurrentWindowsResolutionText(),
            Foreground = subtleForeground,
            Margin = new Thickness(0.0d, 8.0d, 0.0d, 0.0d),
            TextWrapping = TextWrapping.Wrap
        };

        interfaceResolutionResultText = new TextBlock
        {
            Foreground = subtleForeground,
            Margin = new Thickness(0.0d, 6.0d, 0.0d, 0.0d),
            TextWrapping = TextWrapping.Wrap
        };

        // Any profile change, made by the user or through SelectInterfaceResolutionProfile,
        // refreshes the dependent resolution controls.
        interfaceResolutionProfileCombo.SelectionChanged += (_, _) => RefreshInterfaceResolutionEditorState();
        // Three cases. A toggle made while the Windows-detection flag is set is ignored. A user
        // toggle while the saved profile in _uiPreferences, not the combo's current item, is
        // something other than Auto moves the combo to Manual, and the combo's SelectionChanged
        // does the refresh. Otherwise, including toggles made while
        // SelectInterfaceResolutionProfile runs, the controls are just refreshed.
        compactInterfaceModeCheck.Checked += (_, _) =>
        {
            if (updatingCompactInterfaceFromWindows)
            {
                return;
            }

            if (!string.Equals(
                NormalizeInterfaceResolutionProfile(owner._uiPreferences.InterfaceResolutionProfile),
                InterfaceResolutionProfileAuto,
                StringComparison.Ordinal)
                && !updatingInterfaceResolutionControls)
            {
                SelectInterfaceResolutionProfile(InterfaceResolutionProfileManual);
                return;
            }

            RefreshInterfaceResolutionEditorState();
        };
        // Mirrors the Checked handler, so clearing the box follows the same three cases.
        compactInterfaceModeCheck.Unchecked += (_, _) =>
        {
            if (updatingCompactInterfaceFromWindows)
            {
                return;
            }

            if (!string.Equals(
                NormalizeInterfaceResolutionProfile(owner._uiPreferences.InterfaceResolutionProfile),
                InterfaceResolutionProfileAuto,
                StringComparison.Ordinal)
                && !updatingInterfaceResolutionControls)
            {
                SelectInterfaceResolutionProfile(InterfaceResolutionProfileManual);
                return;
            }

            RefreshInterfaceResolutionEditorState();
        };

        // Switches the combo to Auto, then stores and applies that profile on the main window at
        // once, not at Apply, and finally refreshes this dialog's resolution controls.
        var applyWindowsResolutionButton = CreateButton("Rileva Windows", false);
        applyWindowsResolutionButton.Click += (_, _) =>
        {
            SelectInterfaceResolutionProfile(InterfaceResolutionProfileAuto);
            ApplyInterfaceResolutionProfileNow();
            RefreshInterfaceResolutionEditorState();
        };

        // One direct call brings the resolution controls in line with the loaded values, since the
        // handlers above react only to later changes.
        RefreshInterfaceResolutionEditorState();
        automaticLogCleanupCheck = CreateCheckBox(
            "Pulisci automaticamente i log vecchi",
            owner._uiPreferences.AutomaticDiagnosticLogCleanup);
        diagnosticLogRetentionDaysBox = CreateTextBox(owner._uiPreferences.DiagnosticLogRetentionDays.ToString(CultureInfo.InvariantCulture));
        diagnosticLogMaximumFolderMbBox = CreateTextBox(owner._uiPreferences.DiagnosticLogMaximumFolderMb.ToString(CultureInfo.InvariantCulture));
        // Machine size is copied as text from the main window's boxes; if a box is missing, 400 is
        // used.
        machineWidthBox = CreateTextBox(owner.MachineWidthTextBox?.Text ?? "400");
        machineHeightBox = CreateTextBox(owner.MachineHeightTextBox?.Text ?? "400");
        machineOriginBox = CreateComboBox();
        machineOriginBox.Items.Add("Basso sinistra");
        machineOriginBox.Items.Add("Alto sinistra");
        machineOriginBox.Items.Add("Basso destra");
        machineOriginBox.Items.Add("Alto destra");
        // A missing combo makes the comparison false, as does a selection of -1, so both give
        // index 0.
        machineOriginBox.SelectedIndex = owner.MachineOriginComboBox?.SelectedIndex >= 0 ? owner.MachineOriginComboBox.SelectedIndex : 0;
        settingsLaserTypeBox = CreateComboBox();
        settingsLaserTypeBox.Items.Add("Diodo");
        settingsLaserTypeBox.Items.Add("CO2");
        SelectLaserTypeComboBox(settingsLaserTypeBox, owner._appConfig.Machine.LaserType);
        settingsSpeedUnitBox = CreateComboBox();
        settingsSpeedUnitBox.Items.Add("mm/min");
        settingsSpeedUnitBox.Items.Add("mm/s");
        SelectSpeedUnitComboBox(settingsSpeedUnitBox, owner._appConfig.Machine.SpeedUnitMode);
        // The tag remembers the unit the speed fields are currently written in; the unit handler
        // reads it back as the old unit when asking to convert.
        settingsSpeedUnitBox.Tag = LaserSpeedUnits.NormalizeSpeedUnitMode(owner._appConfig.Machine.SpeedUnitMode);
        jobBaudBox = CreateComboBox();
        foreach (var baud in new[] { 115200, 230400, 57600, 38400, 9600 })
        {
            jobBaudBox.Items.Add(baud.ToString(CultureInfo.InvariantCulture));
        }

        // Selects the stored baud by its string. A rate not among the five presets leaves no
        // selection, and the fallback picks the first, 115200.
        jobBaudBox.SelectedItem = owner._appConfig.Machine.DefaultBaudRate.ToString(CultureInfo.InvariantCulture);
        if (jobBaudBox.SelectedIndex < 0)
        {
            jobBaudBox.SelectedIndex = 0;
        }

        preferredPortBox = CreateComboBox();
        // The port list is filled with the saved port name passed in as the one to keep selected.
        PopulatePreferredPortComboBox(preferredPortBox, owner._appConfig.Machine.PreferredPortName);
        preferredPortBox.ToolTip = Loc.T("Automatico usa la macchina solo se Vectorforge rileva una sola porta COM. Con più dispositivi scegli la porta del laser.");
        autoConnectMachineCheck = CreateCheckBox(
            "Connetti automaticamente la macchina all'avvio",
            owner._appConfig.Machine.AutoConnectOnStartup);
        maintainMachineConnectionCheck = CreateCheckBox(
            "Mantieni e ripristina automaticamente la connessione quando la macchina è ferma",
            owner._appConfig.Machine.MaintainAndReconnectWhenIdle);
        rememberLastPortCheck = CreateCheckBox(
            "Ricorda la porta COM scelta nel pannello lavoro",
            owner._appConfig.Machine.RememberLastSelectedPort);
        // Timeouts are stored in milliseconds and edited in seconds with at most one decimal:
        // 12000 gives 12 and 2500 gives 2.5.
        grblResponseTimeoutSecondsBox = CreateTextBox(Math.Round(owner._appConfig.Machine.GrblResponseTimeoutMs / 1000.0d, 1)
            .ToString("0.#", CultureInfo.InvariantCulture));
        grblHandshakeTimeoutSecondsBox = CreateTextBox(Math.Round(owner._appConfig.Machine.GrblHandshakeTimeoutMs / 1000.0d, 1)
            .ToString("0.#", CultureInfo.InvariantCulture));
        mirrorFullGCodeStreamCheck = CreateCheckBox(
            "Mostra tutte le righe G-code nella console tecnica (può rallentare lavori grandi)",
            owner._uiPreferences.MirrorFullGCodeStreamToUi);
        maxSBox = CreateTextBox(owner._appConfig.Machine.MaxSValue.ToString(CultureInfo.InvariantCulture));
        // Speeds are stored in mm/min and converted to the configured display unit before
        // formatting, so the boxes show the unit the unit combo starts on.
        travelSpeedBox = CreateTextBox(Fmt(LaserSpeedUnits.ToDisplayUnit(
            owner._appConfig.Machine.DefaultTravelSpeedMmMin,
            owner._appConfig.Machine.SpeedUnitMode)));
        frameSpeedBox = CreateTextBox(Fmt(LaserSpeedUnits.ToDisplayUnit(
            owner._appConfig.Machine.DefaultFrameSpeedMmMin,
            owner._appConfig.Machine.SpeedUnitMode)));
        framePowerBox = CreateTextBox(Fmt(owner._appConfig.Machine.DefaultFramePowerPercent));
        co2RasterOverscanBox = CreateTextBox(Fmt(owner._appConfig.Machine.Co2RasterOverscanMm));
        co2FirmwareValidationCheck = CreateCheckBox(
            "Verifica $30 e $32 prima di attivare il tubo CO2",
            owner._appConfig.Machine.RequireCo2FirmwareValidation);
        co2LowPowerFrameCheck = CreateCheckBox("", false);
        co2LowPowerFrameCheck.Visibility = Visibility.Collapsed;
        co2LowPowerFrameCheck.IsEnabled = false;
        // Edits in this dialog go to the object Clone returns, not to the preferences object
        // GetLaserTestPreferences returned.
        laserTestPreferencesEditor = owner.GetLaserTestPreferences().Clone();
        var testDefaults = laserTestPreferencesEditor.Defaults;
        laserTestDefaultModeCombo = CreateComboBox();
        laserTestDefaultModeCombo.Items.Add(CreateComboItem("Test taglio (linee)", "cut"));
        laserTestDefaultModeCombo.Items.Add(CreateComboItem("Test incisione (riempimento)", "fill"));
        // Only fill, in any case, selects the second entry; every other mode shows as the cut
        // test. The sizing combo below works the same way with cell.
        laserTestDefaultModeCombo.SelectedIndex = string.Equals(testDefaults.Mode, "fill", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        laserTestDefaultSizingCombo = CreateComboBox();
        laserTestDefaultSizingCombo.Items.Add(CreateComboItem("Dimensione totale test", "overall"));
        laserTestDefaultSizingCombo.Items.Add(CreateComboItem("Dimensione singola casella", "cell"));
        laserTestDefaultSizingCombo.SelectedIndex = string.Equals(testDefaults.SizingMode, "cell", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        laserTestMinSpeedBox = CreateTextBox(Fmt(LaserSpeedUnits.ToDisplayUnit(
            testDefaults.MinSpeed,
            owner._appConfig.Machine.SpeedUnitMode)));
        laserTestMaxSpeedBox = CreateTextBox(Fmt(LaserSpeedUnits.ToDisplayUnit(
            testDefaults.MaxSpeed,
            owner._appConfig.Machine.SpeedUnitMode)));
        laserTestMinPowerBox = CreateTextBox(Fmt(testDefaults.MinPower));
        laserTestMaxPowerBox = CreateTextBox(Fmt(testDefaults.MaxPower));
        laserTestColumnsBox = CreateTextBox(testDefaults.Columns.ToString(CultureInfo.InvariantCulture));
        laserTestRowsBox = CreateTextBox(testDefaults.Rows.ToString(CultureInfo.InvariantCulture));
        laserTestWidthBox = CreateTextBox(Fmt(testDefaults.WidthMm));
        laserTestHeightBox = CreateTextBox(Fmt(testDefaults.HeightMm));
        laserTestCellSizeBox = CreateTextBox(Fmt(testDefaults.CellSizeMm));
        laserTestCustomGapCheck = CreateCheckBox(
            "Usa una distanza fissa tra le caselle",
            testDefaults.UseCustomCellGap);
        laserTestCellGapBox = CreateTextBox(Fmt(testDefaults.CellGapMm));
        laserTestSamplePassesBox = CreateTextBox(testDefaults.SamplePasses.ToString(CultureInfo.InvariantCulture));
        laserTestSampleAirAssistCheck = CreateCheckBox(
            "Air Assist sui campioni di taglio",
            testDefaults.SampleAirAssist);
        laserTestFillSpacingBox = CreateTextBox(Fmt(testDefaults.FillSpacingMm));
        laserTestLabelSpeedBox = CreateTextBox(Fmt(LaserSpeedUnits.ToDisplayUnit(
            testDefaults.LabelSpeed,
            owner._appConfig.Machine.SpeedUnitMode)));
        laserTestLabelPowerBox = CreateTextBox(Fmt(testDefaults.LabelPower));
        laserTestOuterCutCheck = CreateCheckBox(
            "Crea il contorno esterno",
            testDefaults.IncludeOuterCut);
        laserTestOuterCutSpeedBox = CreateTextBox(Fmt(LaserSpeedUnits.ToDisplayUnit(
            testDefaults.OuterCutSpeed,
            owner._appConfig.Machine.SpeedUnitMode)));
        laserTestOuterCutPowerBox = CreateTextBox(Fmt(testDefaults.OuterCutPower));
        laserTestOuterCutPassesBox = CreateTextBox(testDefaults.OuterCutPasses.ToString(CultureInfo.InvariantCulture));
        laserTestOuterCutAirAssistCheck = CreateCheckBox(
            "Air Assist sul contorno esterno",
            testDefaults.OuterCutAirAssist);
        laserTestInformationDefaultCheck = CreateCheckBox(
            "Aggiungi dati identificativi per default",
            testDefaults.IncludeTestInformation);
        laserTestIncludeMachineCheck = CreateCheckBox(
            "Includi il nome macchina",
            testDefaults.IncludeMachineName);
        laserTestIncludeDateCheck = CreateCheckBox(
            "Includi la data",
            testDefaults.IncludeDate);
        laserTestIncludeAirAssistCheck = CreateCheckBox(
            "Includi lo stato Air Assist",
            testDefaults.IncludeAirAssistState);
        laserTestRememberLastValuesCheck = CreateCheckBox(
            "Ricorda gli ultimi valori usati",
            laserTestPreferencesEditor.RememberLastPowerSpeedValues);
        // The gap, outer-cut and information boxes drive UpdateLaserTestSideControlState both
        // ways, and one direct call sets the initial state.
        laserTestCustomGapCheck.Checked += (_, _) => UpdateLaserTestSideControlState();
        laserTestCustomGapCheck.Unchecked += (_, _) => UpdateLaserTestSideControlState();
        laserTestOuterCutCheck.Checked += (_, _) => UpdateLaserTestSideControlState();
        laserTestOuterCutCheck.Unchecked += (_, _) => UpdateLaserTestSideControlState();
        laserTestInformationDefaultCheck.Checked += (_, _) => UpdateLaserTestSideControlState();
        laserTestInformationDefaultCheck.Unchecked += (_, _) => UpdateLaserTestSideControlState();
        UpdateLaserTestSideControlState();
        settingsSpeedUnitHint = new TextBlock
        {
            Text = owner.BuildSpeedUnitExplanation(),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        // Cleared before the unit and laser-type handlers are wired; while it is set, both return
        // at once, so any change made under it passes with no prompt or message.
        updatingSettingsSpeedUnit = false;
        settingsSpeedUnitBox.SelectionChanged += (_, _) =>
        {
            if (updatingSettingsSpeedUnit)
            {
                return;
            }

            // The new unit comes from the selected label, defaulting to mm/min, and the old one
            // from the tag; both are normalized before they are compared in the question.
            var newMode = LaserSpeedUnits.NormalizeSpeedUnitMode((settingsSpeedUnitBox.SelectedItem as string) ?? "mm/min");
            var oldMode = LaserSpeedUnits.NormalizeSpeedUnitMode(settingsSpeedUnitBox.Tag as string);
            // Yes converts the speed fields so the real speed stays the same; No keeps the numbers
            // as typed and only the unit changes. The hint text is rebuilt in both cases.
            var confirm = MessageBox.Show(
                $"Convertire i campi velocita da {oldMode} a {newMode}?\n\nIl programma non usa percentuali salvate per le velocita: converte i valori inseriti mantenendo la stessa velocita reale.\n\nClicca Si per convertire i campi. Clicca No per cambiare soltanto l'etichetta.",
                "Converti unità velocità?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm == MessageBoxResult.Yes)
            {
                ApplyPreferredSpeedUnitForEditor(newMode, true);
            }

            settingsSpeedUnitHint.Text = owner.BuildSpeedUnitExplanation();
        };
        settingsLaserTypeBox.SelectionChanged += (_, _) =>
        {
            if (updatingSettingsSpeedUnit)
            {
                return;
            }

            // Choosing the CO2 profile shows an information message every time it is selected; the
            // diode profile shows nothing.
            var laserType = LaserSpeedUnits.NormalizeLaserType((settingsLaserTypeBox.SelectedItem as string) ?? LaserSpeedUnits.LaserTypeDiode);
            if (string.Equals(laserType, LaserSpeedUnits.LaserTypeCo2, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Profilo CO2 selezionato.\n\nL'avvio forza M4/dynamic PWM e comandi aria separati. Alla connessione Vectorforge verifica $30 e $32 prima di abilitare il tubo laser: il valore fisso ($30/S{N}) deve coincidere con Max S, mentre $32 deve risultare 1. Usa sempre la cornice con bassa potenza e l'Allineamento laser prima del raster CO2.",
                    "Profilo CO2",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        };
        // Selection and tag are set again after the handlers are wired, then the editor is brought
        // to the saved unit with false as the second argument, unlike the Yes path of the unit
        // handler, which passes true.
        SelectSpeedUnitComboBox(settingsSpeedUnitBox, owner._appConfig.Machine.SpeedUnitMode);
        settingsSpeedUnitBox.Tag = LaserSpeedUnits.NormalizeSpeedUnitMode(owner._appConfig.Machine.SpeedUnitMode);
        ApplyPreferredSpeedUnitForEditor(owner._appConfig.Machine.SpeedUnitMode, false);

        laserModeBox = CreateComboBox();
        laserModeBox.Items.Add("M4 dinamico");
        laserModeBox.Items.Add("M3 costante");
        // Only the M3 value, in any case, selects constant mode; anything else shows as dynamic
        // M4.
        laserModeBox.SelectedIndex = string.Equals(owner._appConfig.Machine.DefaultLaserMode, LayerLaserModeM3, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        requireFrameBeforeStartCheck = CreateCheckBox(
            "Richiedi test cornice prima dell'avvio",
            owner._appConfig.Machine.RequireFrameBeforeStart);
        homeOnConnectCheck = CreateCheckBox(
            "Esegui homing automaticamente quando la macchina è disponibile",
            owner._appConfig.Machine.HomeOnConnect);
        homeOnConnectCheck.ToolTip = Loc.T("All'avvio Vectorforge attende la porta del laser, verifica $22 e invia $H senza richiedere la console.");

        airAssistCheck = CreateCheckBox(
            "Aria assistita disponibile",
            owner._appConfig.Machine.HasAirAssist);
        airAssistCommandBox = CreateComboBox();
        airAssistCommandBox.Items.Add("M8 - Air assist / Flood");
        airAssistCommandBox.Items.Add("M7 - Air assist / Mist");
        // Only M7 selects the mist entry; any other command shows as M8. The command combo is
        // enabled only while air assist is checked, and the two handlers below keep it so.
        airAssistCommandBox.SelectedIndex = string.Equals(owner._appConfig.Machine.AirAssistOnCommand, "M7", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        airAssistCommandBox.IsEnabled = airAssistCheck.IsChecked == true;
        airAssistCheck.Checked += (_, _) => airAssistCommandBox.IsEnabled = true;
        airAssistCheck.Unchecked += (_, _) => airAssistCommandBox.IsEnabled = false;
        returnHomeAtEndCheck = CreateCheckBox(
            "Torna a X0 Y0 a fine lavoro",
            owner._appConfig.Machine.ReturnHomeAtEnd);
        // Whatever ReturnHomeAtEnd holds, the box is shown checked and cannot be changed.
        returnHomeAtEndCheck.IsChecked = true;
        returnHomeAtEndCheck.IsEnabled = false;
        returnHomeAtEndCheck.ToolTip = Loc.T("A fine lavorazione Vectorforge torna sempre all'origine lavoro.");

        svgDpiModeBox = CreateComboBox();
        svgDpiModeBox.Items.Add(CreateComboItem("96 DPI - Inkscape / SVG moderno", SvgDefaultPixelsPerInch));
        svgDpiModeBox.Items.Add(CreateComboItem("72 DPI - Adobe Illustrator / legacy", 72.0d));
        svgDpiModeBox.Items.Add(CreateComboItem("Personalizzato", 0.0d));
        // A DPI of 0 or less means the default. The value is held to 10 to 1200 and rounded for
        // the custom box, so 299.6 shows as 300 and 5000 as 1200.
        var svgCustomDpi = Math.Round(Math.Clamp(owner._uiPreferences.SvgImportDpi <= 0
            ? SvgDefaultPixelsPerInch
            : owner._uiPreferences.SvgImportDpi, 10.0d, 1200.0d));
        svgCustomDpiBox = CreateTextBox(svgCustomDpi.ToString(CultureInfo.InvariantCulture));
        svgCustomDpiBox.MinWidth = 130;
        // The same default and clamp, without rounding, decide the mode: the default DPI selects
        // the first entry, 72 the second, and anything else, such as 300, the custom entry, each
        // within 0.001.
        var savedSvgDpi = Math.Clamp(owner._uiPreferences.SvgImportDpi <= 0
            ? SvgDefaultPixelsPerInch
            : owner._uiPreferences.SvgImportDpi, 10.0d, 1200.0d);
        if (Math.Abs(savedSvgDpi - SvgDefaultPixelsPerInch) < 0.001)
        {
            svgDpiModeBox.SelectedIndex = 0;
        }
        else if (Math.Abs(savedSvgDpi - 72.0d) < 0.001)
        {
            svgDpiModeBox.SelectedIndex = 1;
        }
        else
        {
            svgDpiModeBox.SelectedIndex = 2;
        }

        // Switching the DPI mode updates the custom-DPI box through UpdateSvgCustomDpiEditorState,
        // which also runs once for the initial state.
        svgDpiModeBox.SelectionChanged += (_, _) => UpdateSvgCustomDpiEditorState();
        UpdateSvgCustomDpiEditorState();
        importPlacementCombo = CreateComboBox();
        importPlacementCombo.Items.Add(CreateComboItem("Comportamento attuale", ImportPlacementMode.CurrentBehavior));
        importPlacementCombo.Items.Add(CreateComboItem("Centro area macchina", ImportPlacementMode.MachineCenter));
        importPlacementCombo.Items.Add(CreateComboItem("Centro della vista", ImportPlacementMode.ViewportCenter));
        importPlacementCombo.Items.Add(CreateComboItem("Origine X0 Y0", ImportPlacementMode.WorkspaceOrigin));
        importPlacementCombo.SelectedIndex = owner._uiPreferences.ImportPlacement switch
        {
            ImportPlacementMode.MachineCenter => 1,
            ImportPlacementMode.ViewportCenter => 2,
            ImportPlacementMode.WorkspaceOrigin => 3,
            _ => 0
        };
        dxfUnitlessModeCombo = CreateComboBox();
        dxfUnitlessModeCombo.Items.Add(CreateComboItem("Automatico - assume millimetri", DxfUnitlessMode.AutomaticMillimeters));
        dxfUnitlessModeCombo.Items.Add(CreateComboItem("Millimetri", DxfUnitlessMode.Millimeters));
        dxfUnitlessModeCombo.Items.Add(CreateComboItem("Centimetri", DxfUnitlessMode.Centimeters));
        dxfUnitlessModeCombo.Items.Add(CreateComboItem("Pollici", DxfUnitlessMode.Inches));
        dxfUnitlessModeCombo.SelectedIndex = owner._uiPreferences.DxfUnitlessHandling switch
        {
            DxfUnitlessMode.Millimeters => 1,
            DxfUnitlessMode.Centimeters => 2,
            DxfUnitlessMode.Inches => 3,
            _ => 0
        };
        askForDxfUnitlessCheck = CreateCheckBox(
            "Chiedi conferma quando il DXF non dichiara le unità",
            owner._uiPreferences.AskForDxfUnitlessUnits);
        groupImportedVectorsCheck = CreateCheckBox(
            "Mantieni SVG e DXF come disegni raggruppati",
            owner._uiPreferences.GroupImportedVectorFiles);
        simplifyImportedPathsCheck = CreateCheckBox(
            "Semplifica automaticamente i percorsi importati",
            owner._uiPreferences.SimplifyImportedPaths);
        // Tolerance is written with up to three decimals in invariant culture; the simplify box
        // toggles this editor through UpdateImportSimplificationEditorState, with one direct call
        // for the initial state.
        importSimplificationToleranceBox = CreateTextBox(owner._uiPreferences.ImportSimplificationToleranceMm.ToString(
            "0.###",
            CultureInfo.InvariantCulture));
        importSimplificationToleranceBox.MinWidth = 130;
        simplifyImportedPathsCheck.Checked += (_, _) => UpdateImportSimplificationEditorState();
        simplifyImportedPathsCheck.Unchecked += (_, _) => UpdateImportSimplificationEditorState();
        UpdateImportSimplificationEditorState();
        // A null folder shows as an empty box.
        defaultExportFolderBox = CreateTextBox(owner._uiPreferences.DefaultExportFolder ?? "");
        defaultExportFolderBox.MinWidth = 280;
        var browseExportFolderButton = CreateButton("Sfoglia...", false);
        browseExportFolderButton.Click += (_, _) =>
        {
            // An empty box starts the picker in Documents. A cancelled picker returns an empty
            // string, which leaves the box as it was.
            var initialFolder = string.IsNullOrWhiteSpace(defaultExportFolderBox.Text)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : defaultExportFolderBox.Text;
            var selectedFolder = ChooseFolderWithNativeDialog(initialFolder);
            if (!string.IsNullOrWhiteSpace(selectedFolder))
            {
                defaultExportFolderBox.Text = selectedFolder;
            }
        };

        rememberLastExportFormatCheck = CreateCheckBox(
            "Ricorda l'ultimo formato usato (SVG o PNG)",
            owner._uiPreferences.RememberLastExportFormat);
        exportOnlySelectionCheck = CreateCheckBox(
            "Esporta soltanto la selezione",
            owner._uiPreferences.ExportOnlySelection);
        exportIncludeHiddenCheck = CreateCheckBox(
            "Includi oggetti e layer nascosti",
            owner._uiPreferences.ExportIncludeHiddenItems);
        exportIncludeConstructionCheck = CreateCheckBox(
            "Includi geometrie di costruzione",
            owner._uiPreferences.ExportIncludeConstructionGeometry);
        openExportFolderCheck = CreateCheckBox(
            "Apri la cartella al termine",
            owner._uiPreferences.OpenExportFolderWhenDone);
        exportCoordinateDecimalsCombo = CreateComboBox();
        // Items 0 to 6 carry their own count as tag and sit at the same index, so the clamped
        // stored value serves directly as the index: 3 selects 3 decimals and 9 selects 6.
        for (int decimals = 0; decimals <= 6; decimals++)
        {
            exportCoordinateDecimalsCombo.Items.Add(CreateComboItem(
                decimals == 1 ? "1 decimale" : $"{decimals} decimali",
                decimals));
        }
        exportCoordinateDecimalsCombo.SelectedIndex = Math.Clamp(owner._uiPreferences.ExportCoordinateDecimals, 0, 6);

        // Appearance section, top to bottom: language with its restart note, theme, handle size,
        // the three handle distances, interface text size and line thickness.
        var languageBlock = new StackPanel();
        languageBlock.Children.Add(new TextBlock
        {
            Text = Loc.T("Lingua dell'interfaccia"),
            Foreground = subtleForeground
        });
        languageBlock.Children.Add(languageCombo);
        languageBlock.Children.Add(new TextBlock
        {
            Text = Loc.T("La nuova lingua viene applicata completamente al prossimo avvio di Vectorforge."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 6, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });
        languageBlock.Children.Add(new TextBlock
        {
            Text = Loc.T("Tema"),
            Foreground = subtleForeground
        });
        languageBlock.Children.Add(themeCombo);
        languageBlock.Children.Add(new TextBlock
        {
            Text = Loc.T("Dimensione maniglie di selezione"),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 12, 0, 0)
        });
        languageBlock.Children.Add(handleSizeCombo);
        languageBlock.Children.Add(new TextBlock
        {
            Text = Loc.T("Distanza maniglia rotazione"),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0)
        });
        languageBlock.Children.Add(MakeHandleDistanceGrid(
            rotationHandleDistanceSlider,
            rotationHandleDistanceValueText));
        languageBlock.Children.Add(new TextBlock
        {
            Text = Loc.T("Distanza maniglia angoli arrotondati"),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0)
        });
        languageBlock.Children.Add(MakeHandleDistanceGrid(
            cornerRadiusHandleDistanceSlider,
            cornerRadiusHandleDistanceValueText));
        languageBlock.Children.Add(new TextBlock
        {
            Text = Loc.T("Distanza maniglia curvatura"),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0)
        });
        languageBlock.Children.Add(MakeHandleDistanceGrid(
            curveHandleDistanceSlider,
            curveHandleDistanceValueText));
        languageBlock.Children.Add(new TextBlock
        {
            Text = Loc.T("Le distanze sono visive in pixel e vengono compensate durante lo zoom."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        languageBlock.Children.Add(new TextBlock
        {
            Text = Loc.T("Grandezza scritte interfaccia"),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0)
        });
        // Same slider-and-label layout that MakeHandleDistanceGrid builds, written out inline.
        var uiFontScaleGrid = new Grid();
        uiFontScaleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        uiFontScaleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        uiFontScaleGrid.Children.Add(uiFontScaleSlider);
        Grid.SetColumn(uiFontScaleValueText, 1);
        uiFontScaleGrid.Children.Add(uiFontScaleValueText);
        languageBlock.Children.Add(uiFontScaleGrid);
        languageBlock.Children.Add(new TextBlock
        {
            Text = Loc.T("Spessore linee delle forme"),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0)
        });
        var lineThicknessGrid = new Grid();
        lineThicknessGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        lineThicknessGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        lineThicknessGrid.Children.Add(lineThicknessSlider);
        Grid.SetColumn(lineThicknessValueText, 1);
        lineThicknessGrid.Children.Add(lineThicknessValueText);
        languageBlock.Children.Add(lineThicknessGrid);

        // Navigation section: the bottom zoom bar option and the zoom-in and zoom-out step sliders
        // with their notes.
        var navStack = new StackPanel();
        showBottomZoomBarCheck = CreateCheckBox(
            "Mostra barra Zoom nella toolbar inferiore",
            owner._uiPreferences.ShowBottomZoomBar);
        navStack.Children.Add(showBottomZoomBarCheck);
        navStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Disattivata di default: lo zoom con rotella e i comandi dedicati continuano a funzionare normalmente."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 6, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });
        navStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Velocità Zoom In"),
            Foreground = subtleForeground
        });
        var zoomInSpeedGrid = new Grid();
        zoomInSpeedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        zoomInSpeedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        zoomInSpeedGrid.Children.Add(zoomInSpeedSlider);
        Grid.SetColumn(zoomInSpeedValueText, 1);
        zoomInSpeedGrid.Children.Add(zoomInSpeedValueText);
        navStack.Children.Add(zoomInSpeedGrid);
        navStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Velocità Zoom Out"),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0)
        });
        var zoomOutSpeedGrid = new Grid();
        zoomOutSpeedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        zoomOutSpeedGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        zoomOutSpeedGrid.Children.Add(zoomOutSpeedSlider);
        Grid.SetColumn(zoomOutSpeedValueText, 1);
        zoomOutSpeedGrid.Children.Add(zoomOutSpeedValueText);
        navStack.Children.Add(zoomOutSpeedGrid);
        navStack.Children.Add(new TextBlock
        {
            Text = Loc.T("I valori indicano la variazione percentuale applicata a ogni scatto della rotella o pressione dei pulsanti Zoom. Lo zoom resta centrato sul puntatore del mouse."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        // Drawing section: the machine sidebar and snap boxes, then the snap step and object
        // tolerance combos and the note on how tolerance and modifier keys work.
        var drawStack = new StackPanel();
        drawStack.Children.Add(showMachineSidebarCheck);
        drawStack.Children.Add(snapEnabledCheck);
        drawStack.Children.Add(snapByDefaultCheck);
        drawStack.Children.Add(snapNodesCheck);
        drawStack.Children.Add(snapEndpointsCheck);
        drawStack.Children.Add(snapCentersCheck);
        drawStack.Children.Add(snapCenterAnchorCheck);
        drawStack.Children.Add(snapMidpointsCheck);
        drawStack.Children.Add(snapEdgesCheck);
        drawStack.Children.Add(snapIntersectionsCheck);
        drawStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Passo snap griglia"),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 12, 0, 0)
        });
        drawStack.Children.Add(snapStepCombo);
        drawStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Distanza aggancio oggetti (pixel)"),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0)
        });
        drawStack.Children.Add(snapToleranceCombo);
        drawStack.Children.Add(new TextBlock
        {
            Text = Loc.T("La distanza oggetti è misurata in pixel dello schermo e resta quindi costante a ogni livello di zoom. Ctrl inverte temporaneamente lo stato dello snap durante il trascinamento; Alt rende l'aggancio più sensibile e mostra le guide di allineamento."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        // Pre-job rule rows: a fixed 210 px label column and a stretching control column.
        var safetyGrid = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        safetyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        safetyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Each call names its grid, a row index, a label and the control; the eight rules take
        // rows 0 to 7.
        AddProjectRecoveryRow(safetyGrid, 0, "Job fuori area macchina", outsideAreaPreflightCombo);
        AddProjectRecoveryRow(safetyGrid, 1, "Percorsi di taglio aperti", openCutPathsPreflightCombo);
        AddProjectRecoveryRow(safetyGrid, 2, "Micro-segmenti", tinySegmentsPreflightCombo);
        AddProjectRecoveryRow(safetyGrid, 3, "Punti quasi duplicati", duplicatePointsPreflightCombo);
        AddProjectRecoveryRow(safetyGrid, 4, "Punti rimossi dalla pulizia", redundantPointsPreflightCombo);
        AddProjectRecoveryRow(safetyGrid, 5, "Oggetti non convertibili ignorati", unsupportedItemsPreflightCombo);
        AddProjectRecoveryRow(safetyGrid, 6, "Parametri layer non validi", invalidLayerParametersPreflightCombo);
        AddProjectRecoveryRow(safetyGrid, 7, "Rotary attivo (controllo aggiuntivo)", rotaryActivePreflightCombo);
        var resetFinalCheckSettingsButton = CreateButton("Ripristina comportamento originale", false);
        resetFinalCheckSettingsButton.Margin = new Thickness(0, 12, 0, 0);
        // Writes the original rule modes and the related safety flags straight into the live
        // preferences and machine configuration and saves them to disk at once, without waiting
        // for Apply. Only after saving are the combos and boxes brought in line with the values
        // just written.
        resetFinalCheckSettingsButton.Click += (_, _) =>
        {
            owner._uiPreferences.PreflightOutsideMachineAreaMode = LaserPreflightRuleMode.Block;
            owner._uiPreferences.PreflightOpenCutPathsMode = LaserPreflightRuleMode.Warning;
            owner._uiPreferences.PreflightTinySegmentsMode = LaserPreflightRuleMode.Warning;
            owner._uiPreferences.PreflightDuplicatePointsMode = LaserPreflightRuleMode.Warning;
            owner._uiPreferences.PreflightRemovedRedundantPointsMode = LaserPreflightRuleMode.Off;
            owner._uiPreferences.PreflightUnsupportedItemsMode = LaserPreflightRuleMode.Warning;
            owner._uiPreferences.PreflightInvalidLayerParametersMode = LaserPreflightRuleMode.Block;
            owner._uiPreferences.PreflightRotaryActiveMode = LaserPreflightRuleMode.Off;
            owner._appConfig.Machine.RequireFrameBeforeStart = false;
            owner._uiPreferences.ShowSafetyChecklistInStartJobWindow = true;
            owner._uiPreferences.ConfirmUnsavedChangesOnClose = true;
            owner._uiPreferences.MirrorFullGCodeStreamToUi = false;
            SaveUiPreferences();
            SelectLaserPreflightRuleMode(outsideAreaPreflightCombo, owner._uiPreferences.PreflightOutsideMachineAreaMode);
            SelectLaserPreflightRuleMode(openCutPathsPreflightCombo, owner._uiPreferences.PreflightOpenCutPathsMode);
            SelectLaserPreflightRuleMode(tinySegmentsPreflightCombo, owner._uiPreferences.PreflightTinySegmentsMode);
            SelectLaserPreflightRuleMode(duplicatePointsPreflightCombo, owner._uiPreferences.PreflightDuplicatePointsMode);
            SelectLaserPreflightRuleMode(redundantPointsPreflightCombo, owner._uiPreferences.PreflightRemovedRedundantPointsMode);
            SelectLaserPreflightRuleMode(unsupportedItemsPreflightCombo, owner._uiPreferences.PreflightUnsupportedItemsMode);
            SelectLaserPreflightRuleMode(invalidLayerParametersPreflightCombo, owner._uiPreferences.PreflightInvalidLayerParametersMode);
            SelectLaserPreflightRuleMode(rotaryActivePreflightCombo, owner._uiPreferences.PreflightRotaryActiveMode);
            requireFrameBeforeStartCheck.IsChecked = owner._appConfig.Machine.RequireFrameBeforeStart;
            showSafetyChecklistCheck.IsChecked = true;
            confirmUnsavedChangesCheck.IsChecked = true;
            mirrorFullGCodeStreamCheck.IsChecked = false;
        };
        var startJobStack = new StackPanel();
        startJobStack.Children.Add(requireFrameBeforeStartCheck);
        startJobStack.Children.Add(showSafetyChecklistCheck);
        startJobStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Controlli pre-lavoro"),
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 16, 0, 2)
        });
        startJobStack.Children.Add(safetyGrid);
        startJobStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Disattivato ignora il controllo, Avvisa consente l'avvio mostrando il problema, Blocca avvio impedisce l'invio. Errori strutturali del G-code, origine non valida e assenza totale di percorsi restano sempre bloccanti."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        startJobStack.Children.Add(resetFinalCheckSettingsButton);
        // Twelve auto-height rows for the twelve AddMachinePathRowPreference calls that follow;
        // adding a setting means adding both a RowDefinition here and a call with the next index.
        machineGrid = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        machineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        machineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        machineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddMachinePathRowPreference(0, "Larghezza area", machineWidthBox);
        AddMachinePathRowPreference(1, "Altezza area", machineHeightBox);
        AddMachinePathRowPreference(2, "Origine", machineOriginBox);
        AddMachinePathRowPreference(3, "Tipo laser", settingsLaserTypeBox);
        AddMachinePathRowPreference(4, "Unità velocità", settingsSpeedUnitBox);
        AddMachinePathRowPreference(5, "Baud default", jobBaudBox);
        AddMachinePathRowPreference(6, "Porta COM laser", preferredPortBox);
        AddMachinePathRowPreference(7, "Max S", maxSBox);
        AddMachinePathRowPreference(8, "Modalità laser", laserModeBox);
        AddMachinePathRowPreference(9, "Spostamenti rapidi", travelSpeedBox);
        AddMachinePathRowPreference(10, "Velocità cornice", frameSpeedBox);
        AddMachinePathRowPreference(11, "Potenza cornice %", framePowerBox);
        // A one-row grid with the same 150 px label column as the machine grid, so the air command
        // combo lines up with the machine settings above it.
        var airAssistGrid = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        airAssistGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        airAssistGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        airAssistGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var airCommandLabel = new TextBlock
        {
            Text = Loc.T("Comando aria"),
            Foreground = subtleForeground,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 8, 10, 0)
        };
        Grid.SetRow(airCommandLabel, 0);
        airAssistGrid.Children.Add(airCommandLabel);
        Grid.SetRow(airAssistCommandBox, 0);
        Grid.SetColumn(airAssistCommandBox, 1);
        airAssistGrid.Children.Add(airAssistCommandBox);
        var generalMachinePanel = new StackPanel();
        generalMachinePanel.Children.Add(machineGrid);
        generalMachinePanel.Children.Add(settingsSpeedUnitHint);
        var co2RasterExtrasGrid = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        co2RasterExtrasGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        co2RasterExtrasGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var co2OverscanLabel = new TextBlock
        {
            Text = Loc.T("Overscan raster CO2"),
            Foreground = subtleForeground,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 8, 10, 0)
        };
        co2RasterExtrasGrid.Children.Add(co2OverscanLabel);
        Grid.SetColumn(co2RasterOverscanBox, 1);
        co2RasterExtrasGrid.Children.Add(co2RasterOverscanBox);
        generalMachinePanel.Children.Add(co2RasterExtrasGrid);
        generalMachinePanel.Children.Add(co2FirmwareValidationCheck);
        generalMachinePanel.Children.Add(new TextBlock
        {
            Text = Loc.T("CO2: il controllo blocca l'uscita laser se $30 non coincide con Max S o se $32 non è 1. Il test cornice usa sempre M5: il tubo resta spento e viene usato l'eventuale puntatore rosso esterno. L'overscan raster accelera e frena a S0 fuori dall'immagine."),
            Foreground = subtleForeground,
            Margin = new Thickness(22, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap
        });
        generalMachinePanel.Children.Add(airAssistCheck);
        generalMachinePanel.Children.Add(airAssistGrid);
        generalMachinePanel.Children.Add(homeOnConnectCheck);
        generalMachinePanel.Children.Add(new TextBlock
        {
            Text = Loc.T("Homing automatico: richiede finecorsa e $22=1. Vectorforge rileva la macchina anche senza aprire la console, esegue il ciclo e poi libera la porta COM. Con più porte scegli quella del laser."),
            Foreground = subtleForeground,
            Margin = new Thickness(22, 0, 0, 4),
            TextWrapping = TextWrapping.Wrap
        });
        generalMachinePanel.Children.Add(returnHomeAtEndCheck);
        generalMachinePanel.Children.Add(new TextBlock
        {
            Text = Loc.T("Parametri generali della macchina e della generazione G-code: area di lavoro, origine, baud, potenza massima, modalità laser, velocità degli spostamenti rapidi, velocità cornice e potenza bassa del raggio cornice."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        // Two rows for the response and handshake timeouts, with the same 210 px label column as
        // the other row grids.
        var connectionGrid = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        connectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        connectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddProjectRecoveryRow(
            connectionGrid,
            0,
            "Timeout risposta GRBL (sec)",
            grblResponseTimeoutSecondsBox);
        AddProjectRecoveryRow(
            connectionGrid,
            1,
            "Timeout riconoscimento (sec)",
            grblHandshakeTimeoutSecondsBox);

        // The connection status is built once when the dialog opens.
        machineConnectionSettingsStatusText = new TextBlock
        {
            Text = owner.BuildMachineConnectionSettingsStatusText(),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        machineConnectionDiagnosticResultText = new TextBlock
        {
            Text = Loc.T("Il test usa soltanto $I e ?. Non muove la macchina e non attiva il laser."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        testMachineConnectionButton = CreateButton("Test diagnostico connessione", false);
        testMachineConnectionButton.Click += TestMachineConnectionClicked;

        var connectionSettingsStack = new StackPanel();
        connectionSettingsStack.Children.Add(autoConnectMachineCheck);
        connectionSettingsStack.Children.Add(maintainMachineConnectionCheck);
        connectionSettingsStack.Children.Add(rememberLastPortCheck);
        connectionSettingsStack.Children.Add(connectionGrid);
        connectionSettingsStack.Children.Add(mirrorFullGCodeStreamCheck);
        connectionSettingsStack.Children.Add(new TextBlock
        {
            Text = Loc.T("I valori predefiniti mantengono il comportamento attuale: nessuna connessione automatica, nessuna riconnessione e timeout da 12 secondi. La riconnessione opera solo quando non è in corso un lavoro, un jog, l'homing o il Laser frame."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        connectionSettingsStack.Children.Add(machineConnectionSettingsStatusText);
        var diagnosticButtonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0)
        };
        diagnosticButtonPanel.Children.Add(testMachineConnectionButton);
        connectionSettingsStack.Children.Add(diagnosticButtonPanel);
        connectionSettingsStack.Children.Add(machineConnectionDiagnosticResultText);
        usbSerialDriverStatusText = new TextBlock
        {
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        var refreshUsbDriverStatusButton = CreateButton("Aggiorna porte COM", false);
        // Repopulates the port list, keeping the port currently picked in the combo rather than
        // the saved one, then refreshes the driver status text.
        refreshUsbDriverStatusButton.Click += (_, _) =>
        {
            PopulatePreferredPortComboBox(preferredPortBox, ReadPreferredPortName(preferredPortBox));
            UpdateUsbSerialDriverStatus();
        };
        var downloadUsbDriverButton = CreateButton("Scarica driver CH340/CH341", false);
        downloadUsbDriverButton.Click += OpenUsbSerialDriverPage_Click;
        var openDeviceManagerButton = CreateButton("Apri Gestione dispositivi", false);
        openDeviceManagerButton.Click += OpenDeviceManager_Click;
        UpdateUsbSerialDriverStatus();
        connectionSettingsStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Driver USB seriale (CH340/CH341)"),
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 20, 0, 0)
        });
        connectionSettingsStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Molti controller GRBL usano i chip USB-seriale CH340 o CH341. Se Windows non crea una porta COM quando colleghi il laser, il driver potrebbe mancare. Vectorforge non installa driver automaticamente: il pulsante apre esclusivamente la pagina ufficiale WCH."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        connectionSettingsStack.Children.Add(usbSerialDriverStatusText);
        var usbDriverButtonPanel = new WrapPanel
        {
            Margin = new Thickness(0, 12, 0, 0)
        };
        usbDriverButtonPanel.Children.Add(refreshUsbDriverStatusButton);
        usbDriverButtonPanel.Children.Add(downloadUsbDriverButton);
        usbDriverButtonPanel.Children.Add(openDeviceManagerButton);
        connectionSettingsStack.Children.Add(usbDriverButtonPanel);
        connectionSettingsStack.Children.Add(new TextBlock
        {
            Text = Loc.T("In Gestione dispositivi, una voce come USB-SERIAL CH340 (COMx) indica che il driver è attivo. Un dispositivo USB seriale con triangolo giallo può invece richiedere il driver. Non tutte le macchine usano CH340/CH341."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        // importGrid is a field; the five AddImportPreferenceRow calls place their rows in it by
        // index, 0 to 4.
        importGrid = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        importGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        importGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddImportPreferenceRow(0, "Risoluzione SVG", svgDpiModeBox);
        AddImportPreferenceRow(1, "DPI personalizzato", svgCustomDpiBox);
        AddImportPreferenceRow(2, "Posizione importazione", importPlacementCombo);
        AddImportPreferenceRow(3, "DXF senza unità", dxfUnitlessModeCombo);
        AddImportPreferenceRow(4, "Tolleranza semplificazione (mm)", importSimplificationToleranceBox);
        var importBehaviorPanel = new StackPanel();
        importBehaviorPanel.Children.Add(importGrid);
        importBehaviorPanel.Children.Add(askForDxfUnitlessCheck);
        importBehaviorPanel.Children.Add(groupImportedVectorsCheck);
        importBehaviorPanel.Children.Add(simplifyImportedPathsCheck);
        importBehaviorPanel.Children.Add(new TextBlock
        {
            Text = Loc.T("Il comportamento iniziale resta quello già usato da Vectorforge: gli import da menu vengono centrati nel piano, il drag & drop usa il punto di rilascio, i DXF senza unità sono considerati millimetri e SVG/DXF rimangono raggruppati. La semplificazione è disattivata per non toccare la geometria senza consenso."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        var exportGrid = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        exportGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        exportGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var exportFolderRow = new StackPanel { Orientation = Orientation.Horizontal };
        exportFolderRow.Children.Add(defaultExportFolderBox);
        exportFolderRow.Children.Add(browseExportFolderButton);
        AddProjectRecoveryRow(exportGrid, 0, "Cartella predefinita", exportFolderRow);
        AddProjectRecoveryRow(exportGrid, 1, "Precisione coordinate SVG", exportCoordinateDecimalsCombo);
        var exportOptionsPanel = new StackPanel();
        exportOptionsPanel.Children.Add(exportGrid);
        exportOptionsPanel.Children.Add(rememberLastExportFormatCheck);
        exportOptionsPanel.Children.Add(exportOnlySelectionCheck);
        exportOptionsPanel.Children.Add(exportIncludeHiddenCheck);
        // The construction-geometry export option is placed only when the edition offers
        // construction CAD; the box itself is created either way.
        if (owner.IsProFeatureAvailable(ProductFeature.ConstructionCad))
        { exportOptionsPanel.Children.Add(exportIncludeConstructionCheck); }
        exportOptionsPanel.Children.Add(openExportFolderCheck);
        exportOptionsPanel.Children.Add(new TextBlock
        {
            Text = Loc.T("Con i valori iniziali l'esportazione resta identica a prima: SVG come formato iniziale, tutti gli oggetti visibili non di costruzione, tre decimali e nessuna apertura automatica della cartella."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        var laserTestGrid = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        laserTestGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        laserTestGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Nineteen rows, 0 to 18, for the material test defaults; the speed rows show values
        // already converted to the display unit.
        AddProjectRecoveryRow(laserTestGrid, 0, "Modalità campioni", laserTestDefaultModeCombo);
        AddProjectRecoveryRow(laserTestGrid, 1, "Dimensionamento", laserTestDefaultSizingCombo);
        AddProjectRecoveryRow(laserTestGrid, 2, "Velocità minima", laserTestMinSpeedBox);
        AddProjectRecoveryRow(laserTestGrid, 3, "Velocità massima", laserTestMaxSpeedBox);
        AddProjectRecoveryRow(laserTestGrid, 4, "Potenza minima %", laserTestMinPowerBox);
        AddProjectRecoveryRow(laserTestGrid, 5, "Potenza massima %", laserTestMaxPowerBox);
        AddProjectRecoveryRow(laserTestGrid, 6, "Colonne", laserTestColumnsBox);
        AddProjectRecoveryRow(laserTestGrid, 7, "Righe", laserTestRowsBox);
        AddProjectRecoveryRow(laserTestGrid, 8, "Larghezza totale mm", laserTestWidthBox);
        AddProjectRecoveryRow(laserTestGrid, 9, "Altezza totale mm", laserTestHeightBox);
        AddProjectRecoveryRow(laserTestGrid, 10, "Lato casella mm", laserTestCellSizeBox);
        AddProjectRecoveryRow(laserTestGrid, 11, "Distanza caselle mm", laserTestCellGapBox);
        AddProjectRecoveryRow(laserTestGrid, 12, "Passaggi campioni", laserTestSamplePassesBox);
        AddProjectRecoveryRow(laserTestGrid, 13, "Distanza riempimento mm", laserTestFillSpacingBox);
        AddProjectRecoveryRow(laserTestGrid, 14, "Velocità etichette", laserTestLabelSpeedBox);
        AddProjectRecoveryRow(laserTestGrid, 15, "Potenza etichette %", laserTestLabelPowerBox);
        AddProjectRecoveryRow(laserTestGrid, 16, "Velocità contorno", laserTestOuterCutSpeedBox);
        AddProjectRecoveryRow(laserTestGrid, 17, "Potenza contorno %", laserTestOuterCutPowerBox);
        AddProjectRecoveryRow(laserTestGrid, 18, "Passaggi contorno", laserTestOuterCutPassesBox);
        // The preset count is read once, from the editor copy, when the dialog opens.
        var laserTestPresetCountText = new TextBlock
        {
            Text = Loc.F("RuntimeUI.006", $"Preset salvati: {laserTestPreferencesEditor.PowerSpeedPresets.Count}"),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 12, 0, 0)
        };
        clearRememberedLaserTestButton = CreateButton("Dimentica ultimi valori", false);
        // Forgetting the last values is possible only when remembered values exist in the editor
        // copy.
        clearRememberedLaserTestButton.IsEnabled = laserTestPreferencesEditor.LastPowerSpeedValues != null;
        clearRememberedLaserTestButton.Click += ClearRememberedLaserTest_Click;
        var laserTestOptionsPanel = new StackPanel();
        laserTestOptionsPanel.Children.Add(laserTestGrid);
        laserTestOptionsPanel.Children.Add(laserTestCustomGapCheck);
        laserTestOptionsPanel.Children.Add(laserTestSampleAirAssistCheck);
        laserTestOptionsPanel.Children.Add(laserTestOuterCutCheck);
        laserTestOptionsPanel.Children.Add(laserTestOuterCutAirAssistCheck);
        laserTestOptionsPanel.Children.Add(laserTestInformationDefaultCheck);
        laserTestOptionsPanel.Children.Add(laserTestIncludeMachineCheck);
        laserTestOptionsPanel.Children.Add(laserTestIncludeDateCheck);
        laserTestOptionsPanel.Children.Add(laserTestIncludeAirAssistCheck);
        laserTestOptionsPanel.Children.Add(laserTestRememberLastValuesCheck);
        laserTestOptionsPanel.Children.Add(laserTestPresetCountText);
        var laserTestResetButtonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0)
        };
        laserTestResetButtonPanel.Children.Add(clearRememberedLaserTestButton);
        laserTestOptionsPanel.Children.Add(laserTestResetButtonPanel);
        laserTestOptionsPanel.Children.Add(new TextBlock
        {
            Text = Loc.T("I valori iniziali riproducono esattamente il Test laser V2 attuale. I preset si salvano, aggiornano, rinominano ed eliminano direttamente nella finestra Test laser. Il nome macchina non viene memorizzato nei preset e continua a essere letto dal profilo attivo."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 12, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        var recoveryGrid = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        recoveryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        recoveryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Three recovery numbers in rows 0 to 2; the copies folder button sits below the grid but
        // follows the same enabled state.
        AddProjectRecoveryRow(recoveryGrid, 0, "Salva dopo inattività (sec)", projectRecoveryIdleBox);
        AddProjectRecoveryRow(recoveryGrid, 1, "Intervallo massimo (sec)", projectRecoveryMaximumIntervalBox);
        AddProjectRecoveryRow(recoveryGrid, 2, "Copie automatiche", projectRecoveryCopiesBox);
        var openRecoveryFolderButton = CreateButton("Apri cartella copie", false);
        openRecoveryFolderButton.Click += OpenRecoveryFolder_Click;
        // The dependent controls follow this box; UpdateProjectRecoveryEditorState below sets their
        // initial state.
        projectRecoveryEnabledCheck.Checked += (_, _) =>
        {
            projectRecoveryIdleBox.IsEnabled = true;
            projectRecoveryMaximumIntervalBox.IsEnabled = true;
            projectRecoveryCopiesBox.IsEnabled = true;
            openRecoveryFolderButton.IsEnabled = true;
        };
        projectRecoveryEnabledCheck.Unchecked += (_, _) =>
        {
            projectRecoveryIdleBox.IsEnabled = false;
            projectRecoveryMaximumIntervalBox.IsEnabled = false;
            projectRecoveryCopiesBox.IsEnabled = false;
            openRecoveryFolderButton.IsEnabled = false;
        };
        UpdateProjectRecoveryEditorState();
        var filesStack = new StackPanel();
        filesStack.Children.Add(projectRecoveryEnabledCheck);
        filesStack.Children.Add(recoveryGrid);
        filesStack.Children.Add(confirmUnsavedChangesCheck);
        filesStack.Children.Add(new TextBlock
        {
            Text = Loc.T("I valori predefiniti sono quelli già usati da Vectorforge: copia dopo 3 secondi di inattività, massimo ogni 30 secondi e 3 copie rotanti."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        var recoveryButtonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0)
        };
        recoveryButtonPanel.Children.Add(openRecoveryFolderButton);
        filesStack.Children.Add(recoveryButtonPanel);

        var canvasLabelCategoriesGrid = new Grid();
        canvasLabelCategoriesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        canvasLabelCategoriesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        canvasLabelCategoriesGrid.Children.Add(overlayLabelScaleSlider);
        Grid.SetColumn(overlayLabelScaleValueText, 1);
        canvasLabelCategoriesGrid.Children.Add(overlayLabelScaleValueText);

        var canvasLabelsStack = new StackPanel();
        canvasLabelsStack.Children.Add(showWorkspaceLabelsCheck);
        canvasLabelsStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Spegne tutti i cartellini facoltativi senza modificare le scelte qui sotto."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 2, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });
        // Category boxes sit 12 px in under the master labels box; the pinned measurements box
        // gets a further 12 px, so it sits under the CAD measurement box.
        labelCategoriesPanel = new StackPanel { Margin = new Thickness(12, 0, 0, 12) };
        labelCategoriesPanel.Children.Add(showCreationLabelsCheck);
        labelCategoriesPanel.Children.Add(showResizeLabelsCheck);
        labelCategoriesPanel.Children.Add(showRotationAndRadiusLabelsCheck);
        labelCategoriesPanel.Children.Add(showSnapAndCoordinateLabelsCheck);
        labelCategoriesPanel.Children.Add(showCadMeasurementLabelsCheck);
        showPinnedMeasurementsCheck.Margin = new Thickness(12, 0, 0, 6);
        labelCategoriesPanel.Children.Add(showPinnedMeasurementsCheck);
        if (owner.IsProFeatureAvailable(ProductFeature.ConstructionCad))
        { labelCategoriesPanel.Children.Add(showConstructionConstraintLabelsCheck); }
        labelCategoriesPanel.Children.Add(showLaserPreviewLabelsCheck);
        canvasLabelsStack.Children.Add(labelCategoriesPanel);
        // The master box and the CAD measurement box both drive UpdateWorkspaceLabelCategoryState,
        // and one direct call sets the initial state.
        showWorkspaceLabelsCheck.Checked += (_, _) => UpdateWorkspaceLabelCategoryState();
        showWorkspaceLabelsCheck.Unchecked += (_, _) => UpdateWorkspaceLabelCategoryState();
        showCadMeasurementLabelsCheck.Checked += (_, _) => UpdateWorkspaceLabelCategoryState();
        showCadMeasurementLabelsCheck.Unchecked += (_, _) => UpdateWorkspaceLabelCategoryState();
        UpdateWorkspaceLabelCategoryState();
        canvasLabelsStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Dimensione etichette operative"),
            Foreground = subtleForeground
        });
        canvasLabelsStack.Children.Add(canvasLabelCategoriesGrid);
        canvasLabelsStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Il valore 100% e tutte le categorie attive mantengono esattamente l'aspetto attuale. Gli input numerici espliciti e gli avvisi di sicurezza dell'anteprima laser restano visibili."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        // Workspace appearance section: grid, context menu distance, machine table with its
        // colors, outside shading, rulers, origin and axes, machine position and the safety
        // margin.
        var workspaceAppearanceStack = new StackPanel();
        workspaceAppearanceStack.Children.Add(CreateSectionTitle("Griglia"));
        workspaceAppearanceStack.Children.Add(showWorkspaceGridCheck);
        workspaceGridOptionsPanel = new StackPanel { Margin = new Thickness(12, 0, 0, 10) };
        workspaceGridOptionsPanel.Children.Add(showWorkspaceMinorGridCheck);
        workspaceGridOptionsPanel.Children.Add(showWorkspaceMajorGridCheck);
        workspaceGridOptionsPanel.Children.Add(adaptiveWorkspaceGridCheck);
        var workspaceGridAppearanceGrid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        workspaceGridAppearanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        workspaceGridAppearanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddProjectRecoveryRow(workspaceGridAppearanceGrid, 0, "Passo griglia secondaria", workspaceGridStepCombo);
        AddProjectRecoveryRow(workspaceGridAppearanceGrid, 1, "Linea principale", workspaceMajorGridEveryCombo);
        AddProjectRecoveryRow(workspaceGridAppearanceGrid, 2, "Stile", workspaceGridStyleCombo);
        AddProjectRecoveryRow(workspaceGridAppearanceGrid, 3, "Opacità secondaria", MakeWorkspaceSliderGrid(minorGridOpacitySlider, minorGridOpacityValueText));
        AddProjectRecoveryRow(workspaceGridAppearanceGrid, 4, "Opacità principale", MakeWorkspaceSliderGrid(majorGridOpacitySlider, majorGridOpacityValueText));
        workspaceGridOptionsPanel.Children.Add(workspaceGridAppearanceGrid);
        workspaceAppearanceStack.Children.Add(workspaceGridOptionsPanel);
        workspaceAppearanceStack.Children.Add(linkGridSnapCheck);
        workspaceAppearanceStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Se il collegamento è disattivato, cambiare la griglia visiva non modifica lo snap."),
            Foreground = subtleForeground,
            Margin = new Thickness(12, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });
        workspaceAppearanceStack.Children.Add(CreateSectionTitle("Menu contestuale della griglia"));
        var workspaceContextMenuDistanceGrid = new Grid { Margin = new Thickness(12, 0, 0, 8) };
        workspaceContextMenuDistanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        workspaceContextMenuDistanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddProjectRecoveryRow(
            workspaceContextMenuDistanceGrid,
            0,
            "Distanza dal puntatore",
            MakeWorkspaceSliderGrid(workspaceContextMenuDistanceSlider, workspaceContextMenuDistanceValueText));
        workspaceAppearanceStack.Children.Add(workspaceContextMenuDistanceGrid);
        workspaceAppearanceStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Sposta il menu aperto con il tasto destro lontano dal punto di precisione. 0 px mantiene il comportamento attuale; vicino ai bordi il menu cambia lato automaticamente."),
            Foreground = subtleForeground,
            Margin = new Thickness(12, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });
        workspaceAppearanceStack.Children.Add(CreateSectionTitle("Tavolo di lavoro"));
        workspaceAppearanceStack.Children.Add(showWorkspaceMachineBorderCheck);
        var workspaceBorderGrid = new Grid { Margin = new Thickness(12, 4, 0, 10) };
        workspaceBorderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        workspaceBorderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddProjectRecoveryRow(workspaceBorderGrid, 0, "Spessore bordo", MakeWorkspaceSliderGrid(workspaceBorderThicknessSlider, workspaceBorderThicknessValueText));
        AddProjectRecoveryRow(workspaceBorderGrid, 1, "Colore tavolo", machineAreaColorEditor);
        AddProjectRecoveryRow(workspaceBorderGrid, 2, "Colore area esterna", outsideAreaColorEditor);
        AddProjectRecoveryRow(workspaceBorderGrid, 3, "Colore griglia secondaria", minorGridColorEditor);
        AddProjectRecoveryRow(workspaceBorderGrid, 4, "Colore griglia principale", majorGridColorEditor);
        AddProjectRecoveryRow(workspaceBorderGrid, 5, "Colore bordo", borderColorEditor);
        workspaceAppearanceStack.Children.Add(workspaceBorderGrid);
        workspaceAppearanceStack.Children.Add(shadeWorkspaceOutsideAreaCheck);
        var outsideAreaShadeGrid = new Grid { Margin = new Thickness(12, 0, 0, 12) };
        outsideAreaShadeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        outsideAreaShadeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddProjectRecoveryRow(outsideAreaShadeGrid, 0, "Intensità area esterna",
            MakeWorkspaceSliderGrid(outsideAreaShadeSlider, outsideAreaShadeValueText));
        workspaceAppearanceStack.Children.Add(outsideAreaShadeGrid);
        workspaceAppearanceStack.Children.Add(CreateSectionTitle("Righelli, origine e sicurezza"));
        workspaceAppearanceStack.Children.Add(showWorkspaceRulerNumbersCheck);
        workspaceAppearanceStack.Children.Add(showWorkspaceRulerTicksCheck);
        var workspaceRulerAppearanceGrid = new Grid { Margin = new Thickness(12, 4, 0, 10) };
        workspaceRulerAppearanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        workspaceRulerAppearanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddProjectRecoveryRow(workspaceRulerAppearanceGrid, 0, "Bordi dei righelli", workspaceRulerSidesCombo);
        AddProjectRecoveryRow(workspaceRulerAppearanceGrid, 1, "Dimensione numeri", MakeWorkspaceSliderGrid(workspaceRulerTextScaleSlider, workspaceRulerTextScaleValueText));
        workspaceAppearanceStack.Children.Add(workspaceRulerAppearanceGrid);
        workspaceAppearanceStack.Children.Add(showWorkspaceMachineOriginCheck);
        workspaceAppearanceStack.Children.Add(showWorkspaceMachineAxesCheck);
        workspaceAppearanceStack.Children.Add(showMachinePositionOnWorkspaceCheck);
        workspaceAppearanceStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Mostra un mirino nella posizione X/Y realmente riportata dal controller GRBL. Il mirino compare solo con un controller verificato e non apre connessioni da solo."),
            Foreground = subtleForeground,
            Margin = new Thickness(12, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });
        workspaceAppearanceStack.Children.Add(showWorkspaceSafetyMarginCheck);
        var safetyMarginGrid = new Grid { Margin = new Thickness(12, 0, 0, 0) };
        safetyMarginGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        safetyMarginGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddProjectRecoveryRow(safetyMarginGrid, 0, "Margine di sicurezza (mm)", workspaceSafetyMarginBox);
        workspaceAppearanceStack.Children.Add(safetyMarginGrid);
        workspaceAppearanceStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Scegli un colore con il selettore oppure premi Automatico per seguire nuovamente il tema dell'interfaccia."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        // Each of these nine toggles refreshes the grid editor state on check and uncheck; the
        // grid step combo is wired on its own, and one direct call sets the initial state.
        foreach (var toggle in new CheckBox[] { showWorkspaceGridCheck, showWorkspaceMinorGridCheck, showWorkspaceMajorGridCheck, linkGridSnapCheck,
            showWorkspaceMachineBorderCheck, shadeWorkspaceOutsideAreaCheck, showWorkspaceRulerNumbersCheck, showWorkspaceRulerTicksCheck, showWorkspaceSafetyMarginCheck })
        {
            toggle.Checked += (_, _) => UpdateWorkspaceGridEditorState();
            toggle.Unchecked += (_, _) => UpdateWorkspaceGridEditorState();
        }
        workspaceGridStepCombo.SelectionChanged += WorkspaceGridOption_SelectionChanged;
        UpdateWorkspaceGridEditorState();
        var userDataManagementGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        userDataManagementGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        userDataManagementGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddProjectRecoveryRow(userDataManagementGrid, 0, "Progetti recenti mostrati", maximumRecentProjectsCombo);
        // Without the import feature, row 1 stays empty, and the imported-files remember box,
        // clear button and note are left out as well.
        if (owner.IsProFeatureAvailable(ProductFeature.ProjectImport))
        {
            AddProjectRecoveryRow(userDataManagementGrid, 1, "File importati recenti mostrati", maximumRecentImportedFilesCombo);
        }
        favoriteFoldersList = new ListBox
        {
            Background = inputBackground,
            Foreground = inputForeground,
            BorderBrush = inputBorder,
            BorderThickness = new Thickness(1),
            MinHeight = 105,
            MaxHeight = 180,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var addFavoriteFolderButton = CreateButton("Aggiungi...", false);
        var removeFavoriteFolderButton = CreateButton("Rimuovi", false);
        var openFavoriteFolderButton = CreateButton("Apri cartella", false);
        var clearRecentProjectsButton = CreateButton("Svuota progetti recenti", false);
        var clearRecentImportedFilesButton = CreateButton("Svuota file importati recenti", false);
        recentFilesActionText = new TextBlock
        {
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        addFavoriteFolderButton.Click += AddFavoriteFolderButton_Click;
        removeFavoriteFolderButton.Click += RemoveFavoriteFolderButton_Click;
        openFavoriteFolderButton.Click += OpenFavoriteFolder_Click;
        // A confirmed Yes only sets clearRecentProjectsRequested and refreshes the text; the
        // recent project list itself is not changed here.
        clearRecentProjectsButton.Click += (_, _) =>
        {
            var result = MessageBox.Show(
                Loc.T("Vuoi svuotare la lista dei progetti recenti?"),
                Loc.T("Conferma"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                clearRecentProjectsRequested = true;
                UpdateRecentImportedFilesState();
            }
        };
        // The count in the question adds both recent lists, so 4 projects and 3 imports ask about
        // 7 files, while a Yes sets only clearRecentImportedFilesRequested.
        clearRecentImportedFilesButton.Click += (_, _) =>
        {
            var files = owner._appConfig.RecentProjects;
            var imports = owner._appConfig.RecentImportedFiles;
            var count = files.Count + imports.Count;
            var result = MessageBox.Show(
                Loc.F("Vuoi svuotare la cronologia di {0} file recenti?", count),
                Loc.T("Conferma"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                clearRecentImportedFilesRequested = true;
                UpdateRecentImportedFilesState();
            }
        };
        // Remembering imported files and both clear requests all feed
        // UpdateRecentImportedFilesState; after one direct call, PopulateFavoriteFoldersEditor
        // runs on the editor copy built earlier.
        rememberRecentImportedFilesCheck.Checked += (_, _) => UpdateRecentImportedFilesState();
        rememberRecentImportedFilesCheck.Unchecked += (_, _) => UpdateRecentImportedFilesState();
        UpdateRecentImportedFilesState();
        PopulateFavoriteFoldersEditor();
        var recentFilesStack = new StackPanel();
        recentFilesStack.Children.Add(userDataManagementGrid);
        if (owner.IsProFeatureAvailable(ProductFeature.ProjectImport))
        {
            recentFilesStack.Children.Add(rememberRecentImportedFilesCheck);
        }
        recentFilesStack.Children.Add(rememberLastFileDialogFoldersCheck);
        recentFilesStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Cartelle preferite"),
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 0)
        });
        recentFilesStack.Children.Add(favoriteFoldersList);
        var favoriteFolderButtons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        favoriteFolderButtons.Children.Add(addFavoriteFolderButton);
        favoriteFolderButtons.Children.Add(removeFavoriteFolderButton);
        favoriteFolderButtons.Children.Add(openFavoriteFolderButton);
        recentFilesStack.Children.Add(favoriteFolderButtons);
        var recentFileActionButtons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        recentFileActionButtons.Children.Add(clearRecentProjectsButton);
        if (owner.IsProFeatureAvailable(ProductFeature.ProjectImport))
        {
            recentFileActionButtons.Children.Add(clearRecentImportedFilesButton);
        }
        recentFilesStack.Children.Add(recentFileActionButtons);
        recentFilesStack.Children.Add(recentFilesActionText);
        if (owner.IsProFeatureAvailable(ProductFeature.ProjectImport))
        {
            recentFilesStack.Children.Add(new TextBlock
            {
                Text = Loc.T("Per default restano 10 progetti recenti, la cronologia dei file importati è disattivata e i dialoghi continuano a usare il comportamento di Windows. Le cartelle preferite vengono aggiunte solo manualmente."),
                Foreground = subtleForeground,
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        var historyAndPerformanceGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        historyAndPerformanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        historyAndPerformanceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Undo history, canvas frame rate and raster preview quality take rows 0 to 2.
        AddProjectRecoveryRow(historyAndPerformanceGrid, 0, "Cronologia Annulla/Ripristina", maximumUndoStatesCombo);
        AddProjectRecoveryRow(historyAndPerformanceGrid, 1, "Aggiornamento canvas", workspaceFrameRateCombo);
        AddProjectRecoveryRow(historyAndPerformanceGrid, 2, "Anteprima immagini", rasterPreviewQualityCombo);
        // Performance data uses a monospaced font and is built here once; the refresh and copy
        // buttons below act on it through their handlers.
        performanceDiagnosticsText = new TextBlock
        {
            Text = owner.BuildPerformanceDiagnosticsText(),
            Foreground = primaryForeground,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        var refreshPerformanceDiagnosticsButton = CreateButton("Aggiorna dati", false);
        refreshPerformanceDiagnosticsButton.Click += RefreshPerformanceDiagnostics_Click;
        var copyPerformanceDiagnosticsButton = CreateButton("Copia dati", false);
        copyPerformanceDiagnosticsButton.Click += CopyPerformanceDiagnostics_Click;
        var resetInterfaceLayoutButton = CreateButton("Ripristina layout UI", false);
        resetInterfaceLayoutButton.Click += ResetUiLayout_Click;
        var compactDisplayAndLayoutPanel = new StackPanel();
        var compactDisplayGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        compactDisplayGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        compactDisplayGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddProjectRecoveryRow(compactDisplayGrid, 0, "Risoluzione interfaccia", interfaceResolutionProfileCombo);
        compactDisplayAndLayoutPanel.Children.Add(compactDisplayGrid);
        applyWindowsResolutionButton.Margin = new Thickness(0, 10, 8, 0);
        var compactDisplayButtonPanel = new WrapPanel { Margin = new Thickness(0, 0, 0, 0) };
        compactDisplayButtonPanel.Children.Add(applyWindowsResolutionButton);
        compactDisplayAndLayoutPanel.Children.Add(compactDisplayButtonPanel);
        compactDisplayAndLayoutPanel.Children.Add(currentWindowsResolutionText);
        compactDisplayAndLayoutPanel.Children.Add(interfaceResolutionResultText);
        compactDisplayAndLayoutPanel.Children.Add(compactInterfaceModeCheck);
        compactDisplayAndLayoutPanel.Children.Add(new TextBlock
        {
            Text = Loc.T("Auto usa l'area utile rilevata da Windows. I preset simulano lo spazio disponibile delle risoluzioni più comuni, dai portatili piccoli ai monitor grandi. In Manuale puoi forzare la spunta schermo piccolo."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        compactDisplayAndLayoutPanel.Children.Add(new TextBlock
        {
            Text = Loc.T("Disposizione pannelli"),
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 18, 0, 0)
        });
        resetInterfaceLayoutButton.Margin = new Thickness(0, 8, 8, 0);
        compactDisplayAndLayoutPanel.Children.Add(resetInterfaceLayoutButton);
        compactDisplayAndLayoutPanel.Children.Add(new TextBlock
        {
            Text = Loc.T("Ripristina le barre mobili e il pannello destro senza modificare progetto, macchina o parametri laser."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        var performanceStack = new StackPanel();
        performanceStack.Children.Add(historyAndPerformanceGrid);
        performanceStack.Children.Add(simplifyCanvasDuringInteractionCheck);
        performanceStack.Children.Add(graphicsCompatibilityModeCheck);
        performanceStack.Children.Add(new TextBlock
        {
            Text = Loc.T("I valori iniziali mantengono il rendering attuale: canvas illimitato, anteprima bilanciata, nessuna semplificazione e accelerazione grafica automatica. La modalità compatibilità può aiutare con driver video problematici, ma usa più CPU."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        performanceStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Dati prestazioni"),
            Foreground = primaryForeground,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 18, 0, 0)
        });
        performanceStack.Children.Add(performanceDiagnosticsText);
        var performanceButtonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0)
        };
        performanceButtonsPanel.Children.Add(refreshPerformanceDiagnosticsButton);
        performanceButtonsPanel.Children.Add(copyPerformanceDiagnosticsButton);
        performanceStack.Children.Add(performanceButtonsPanel);

        var diagnosticsGrid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        diagnosticsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        diagnosticsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddProjectRecoveryRow(diagnosticsGrid, 0, "Conservazione log (giorni)", diagnosticLogRetentionDaysBox);
        AddProjectRecoveryRow(diagnosticsGrid, 1, "Dimensione massima cartella (MB)", diagnosticLogMaximumFolderMbBox);
        // The cleanup box drives UpdateLogCleanupState on check and uncheck, with one direct call
        // for the initial state.
        automaticLogCleanupCheck.Checked += (_, _) => UpdateLogCleanupState();
        automaticLogCleanupCheck.Unchecked += (_, _) => UpdateLogCleanupState();
        UpdateLogCleanupState();
        var openLogFolderButton = CreateButton("Apri cartella log", false);
        openLogFolderButton.Click += OpenDiagnosticLogsFolder_Click;
        var cleanupNowButton = CreateButton("Pulisci ora", false);
        cleanupNowButton.Click += CleanupDiagnosticLogs_Click;
        var diagnosticsButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0)
        };
        diagnosticsButtons.Children.Add(openLogFolderButton);
        diagnosticsButtons.Children.Add(cleanupNowButton);
        var diagnosticsStack = new StackPanel();
        diagnosticsStack.Children.Add(automaticLogCleanupCheck);
        diagnosticsStack.Children.Add(diagnosticsGrid);
        diagnosticsStack.Children.Add(new TextBlock
        {
            Text = Loc.T("La pulizia automatica è disattivata per default, quindi l'aggiornamento non elimina alcun log esistente. Se attivata, conserva prima i file recenti e poi rispetta il limite di spazio."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        diagnosticsStack.Children.Add(diagnosticsButtons);

        var advancedStack = new StackPanel();
        advancedStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Questa sezione modifica davvero il CAM e il G-code generato. I valori iniziali riproducono il comportamento attuale; cambiali soltanto sapendo cosa comportano."),
            Foreground = subtleForeground,
            TextWrapping = TextWrapping.Wrap
        });
        // The advanced G-code button and its note appear only when the edition offers advanced
        // CAM; the controller parameters button below is added in every edition.
        if (owner.IsProFeatureAvailable(ProductFeature.AdvancedCam))
        {
            var advancedCamButton = CreateButton("Generazione G-code avanzata", false);
            advancedCamButton.Margin = new Thickness(0, 8, 8, 0);
            advancedCamButton.Click += OpenAdvancedGCodeSettings_Click;
            advancedStack.Children.Add(advancedCamButton);
            advancedStack.Children.Add(new TextBlock
            {
                Text = Loc.T("Precisione coordinate, semplificazione, ordine spostamenti, interni/esterni, gestione M5/S0, strategia multipass, pausa iniziale e commenti. Il G-code personalizzato resta disponibile nello stesso pannello."),
                Foreground = subtleForeground,
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Kept in a field, unlike the local advanced CAM button, so it stays reachable after this
        // method returns.
        openControllerSettingsButton = CreateButton("Parametri controller laser", false);
        openControllerSettingsButton.Margin = new Thickness(0, 12, 8, 0);
        openControllerSettingsButton.Click += OpenControllerSettingsClicked;
        advancedStack.Children.Add(openControllerSettingsButton);
        advancedStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Lettura reale dei parametri GRBL, regolazione visuale precisa di velocità, accelerazioni, passi/mm, homing, finecorsa, PWM e segnali. Include backup automatico, protezione dei valori delicati e verifica finale direttamente sulla macchina."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        // The configuration is normalized and its manifest source replaced by
        // GetEffectiveUpdateManifestSource before any update control reads it; both changes act on
        // the live configuration, not on a copy.
        owner._appConfig.Normalize();
        owner._appConfig.Update.ManifestSource = GetEffectiveUpdateManifestSource(owner._appConfig.Update.ManifestSource);
        checkUpdatesOnStartupCheck = CreateCheckBox(
            "Aggiornamento automatico all'avvio",
            owner._appConfig.Update.CheckForUpdatesOnStartup);
        updateModeText = new TextBlock
        {
            Foreground = subtleForeground,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };
        updateStatusText = new TextBlock
        {
            Text = owner.BuildUpdateSettingsSummary(),
            Foreground = subtleForeground,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };
        updateNowButton = CreateButton("Aggiorna manualmente", false);
        var openUpdateFolderButton = CreateButton("Apri cartella update", false);
        openUpdateFolderButton.IsEnabled = true;
        checkUpdatesOnStartupCheck.Checked += (_, _) => RefreshUpdateTexts();
        checkUpdatesOnStartupCheck.Unchecked += (_, _) => RefreshUpdateTexts();
        // The startup box refreshes the update texts on check and uncheck, and one direct call
        // sets them for the initial state.
        RefreshUpdateTexts();
        updateNowButton.Click += OnUpdateNowClick;
        openUpdateFolderButton.Click += OpenUpdateFolder_Click;
        var updateButtonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0)
        };
        updateButtonsPanel.Children.Add(updateNowButton);
        updateButtonsPanel.Children.Add(openUpdateFolderButton);

        var updateStack = new StackPanel();
        updateStack.Children.Add(checkUpdatesOnStartupCheck);
        updateStack.Children.Add(updateModeText);
        updateStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Il controllo automatico usa lo stesso sistema del pulsante manuale: cerca il manifest, mostra il popup solo se esiste una versione nuova e lascia il programma in pace se è già aggiornato."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        updateStack.Children.Add(updateButtonsPanel);
        updateStack.Children.Add(updateStatusText);
        // The set lists hidden ids, compared ignoring case; a box is checked when its id is
        // absent. Only items for which IsToolbarItemAvailable is true get a box.
        hiddenTopToolbarItemsEditor = NormalizeHiddenTopToolbarItemIds(owner._uiPreferences.HiddenTopToolbarItems)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Keyed by toolbar item id ignoring case, the same comparison as the hidden-ids set.
        topToolbarVisibilityChecks = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        // The UniformGrid fills its two columns row by row, so items alternate left and right in
        // definition order.
        var topToolbarColumns = 2;
        var topToolbarChecksPanel = new UniformGrid
        {
            Columns = topToolbarColumns,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Each available item gets a box labelled with its definition and tooltip description,
        // registered under its id.
        foreach (var definition in TopToolbarPreferenceDefinitions.Where(IsToolbarItemAvailable))
        {
            var check = CreateCheckBox(
                definition.Label,
                !hiddenTopToolbarItemsEditor.Contains(definition.Id));
            check.ToolTip = definition.Description;
            check.Margin = new Thickness(0, 4, 12, 4);
            topToolbarVisibilityChecks[definition.Id] = check;
            topToolbarChecksPanel.Children.Add(check);
        }

        var topToolbarShowAllButton = CreateButton("Mostra tutti", false);
        topToolbarShowAllButton.Click += ShowAllToolbarItems_Click;
        var topToolbarCompactButton = CreateButton("Vista essenziale", false);
        topToolbarCompactButton.Click += ShowEssentialToolbarItems_Click;

        var toolbarStack = new StackPanel();
        toolbarStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Scegli quali comandi mostrare nella barra superiore. Annulla e Ripristina restano sempre visibili; nascondere un pulsante non disattiva la relativa funzione."),
            Foreground = subtleForeground,
            TextWrapping = TextWrapping.Wrap
        });
        toolbarStack.Children.Add(topToolbarChecksPanel);
        var toolbarPresetButtons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        toolbarPresetButtons.Children.Add(topToolbarShowAllButton);
        toolbarPresetButtons.Children.Add(topToolbarCompactButton);
        toolbarStack.Children.Add(toolbarPresetButtons);
        toolbarStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Per default tutti i comandi restano visibili e la barra mantiene altezza e ordine attuali. I separatori vengono ripuliti automaticamente quando nascondi degli strumenti."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        // The shortcut editor gets the dialog, the palette, the stored keyboard shortcuts and a
        // check for which commands the current edition offers; its Root becomes the shortcuts
        // section.
        shortcutSettingsEditor = new ShortcutSettingsEditor(
            dialog,
            panelBackground,
            panelBorder,
            primaryForeground,
            subtleForeground,
            inputBackground,
            inputForeground,
            accentBackground,
            buttonBackground,
            owner._appConfig.Preferences.KeyboardShortcuts,
            owner.IsShortcutCommandAvailableForCurrentEdition);

        // navPanel is a field and starts with only its heading here.
        navPanel = new StackPanel { Margin = new Thickness(16) };
        navPanel.Children.Add(new TextBlock
        {
            Text = Loc.T("Categorie"),
            Foreground = primaryForeground,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // Only the content column scrolls here; the category column gets its own scroll viewer
        // further down.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        contentStack = new StackPanel { Margin = new Thickness(12) };
        var headerBorder = new Border
        {
            Background = chromeBorderBrush,
            BorderBrush = panelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 16)
        };

        var headerStack = new StackPanel();
        headerStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Impostazioni"),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = primaryForeground
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = Loc.T("Configura aspetto, canvas, barre strumenti, scorciatoie, salvataggio, importazione, esportazione, sicurezza, macchina, prestazioni, diagnostica e aggiornamenti del programma."),
            Foreground = subtleForeground,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        headerBorder.Child = headerStack;
        contentStack.Children.Add(headerBorder);

        // Nineteen section ids, compared ignoring case; of the ids registered below, only advanced
        // is missing from this set.
        resettableSettingsSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "appearance", "interface", "canvaslabels", "workspaceappearance", "navigation",
            "drawing", "shortcuts", "toolbar", "files", "recentfiles", "import", "export", "lasertests", "startjob",
            "machine", "connection", "performance", "diagnostics", "updates"
        };
        // Created empty just before the AddSection calls. The fifth argument is true for most
        // sections and follows the edition for import, export, material tests and start job.
        sectionMap = new Dictionary<string, Border>();
        AddSection("appearance", "Aspetto", "Tema e leggibilità generale del programma.", languageBlock, true);
        AddSection("interface", "Interfaccia", "Modalità schermo piccolo e disposizione dei pannelli.", compactDisplayAndLayoutPanel, true);
        AddSection("canvaslabels", "Canvas ed etichette", "Visibilità per categoria e dimensione dei cartellini operativi.", canvasLabelsStack, true);
        AddSection("workspaceappearance", "Griglia e tavolo di lavoro", "Griglia, colori, bordo macchina, righelli, origine e margine di sicurezza.", workspaceAppearanceStack, true);
        AddSection("navigation", "Navigazione e zoom", "Velocità di avvicinamento e allontanamento del piano.", navStack, true);
        AddSection("drawing", "Disegno", "Comportamento del canvas e strumenti di modifica.", drawStack, true);
        AddSection("shortcuts", "Scorciatoie", "Combinazioni personalizzabili, ricerca, conflitti e comandi macchina protetti.", shortcutSettingsEditor.Root, true);
        AddSection("toolbar", "Barra strumenti", "Comandi visibili nella barra superiore, senza alterarne altezza o ordine.", toolbarStack, true);
        AddSection("files", "File e autosalvataggio", "Recupero sessione, copie automatiche e conferma di chiusura.", filesStack, true);
        AddSection("recentfiles", "File recenti e cartelle", "Cronologie facoltative, ultime cartelle e percorsi preferiti.", recentFilesStack, true);
        AddSection("import", "Importazione", "Unità, posizione, raggruppamento e semplificazione dei file importati.", importBehaviorPanel, owner.IsProFeatureAvailable(ProductFeature.ProjectImport));
        AddSection("export", "Esportazione", "Cartella, contenuti e precisione degli SVG/PNG esportati.", exportOptionsPanel, owner.IsProFeatureAvailable(ProductFeature.ExportProject));
        AddSection("lasertests", "Test materiali", "Valori predefiniti, informazioni opzionali e preset del test potenza/velocità.", laserTestOptionsPanel, owner.IsProFeatureAvailable(ProductFeature.LaserTests));
        AddSection("startjob", "Avvio lavoro", "Sicurezze e regole generali di invio al laser.", startJobStack, owner.IsProFeatureAvailable(ProductFeature.LaserOutput));
        AddSection("machine", "Macchina e G-code", "Parametri stabili che non serve tenere nel pannello principale.", generalMachinePanel, true);
        AddSection("connection", "Connessione macchina", "Connessione automatica, timeout e test diagnostico senza movimenti.", connectionSettingsStack, true);
        AddSection("performance", "Prestazioni", "Rendering, memoria e compatibilità per progetti pesanti.", performanceStack, true);
        AddSection("diagnostics", "Diagnostica", "Gestione dei log tecnici senza cancellazioni automatiche indesiderate.", diagnosticsStack, true);
        AddSection("updates", "Aggiornamento", "Controllo versione e download pacchetti release.", updateStack, true);
        AddSection("advanced", "Avanzate", "Opzioni future e funzioni da maneggiare con cautela.", advancedStack, true);

        scroll.Content = contentStack;

        // Apply is the only accent button, and each of the three goes to its own handler.
        resetButton = CreateButton("Ripristina default", false);
        cancelButton = CreateButton("Annulla", false);
        applyButton = CreateButton("Applica", true);
        applyButton.Margin = new Thickness(0, 0, 0, 0);

        resetButton.Click += OnResetSettingsDefaultsClick;
        cancelButton.Click += OnSettingsCancelClick;
        applyButton.Click += OnSaveSettingsClick;

        // A fixed 220 px category column and a stretching content column.
        var mainGrid = new Grid();
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var navBorder = new Border
        {
            Background = chromeBorderBrush,
            BorderBrush = panelBorder,
            BorderThickness = new Thickness(0, 0, 1, 0)
        };
        var navScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = navPanel
        };
        navBorder.Child = navScroll;

        mainGrid.Children.Add(navBorder);
        Grid.SetColumn(scroll, 1);
        mainGrid.Children.Add(scroll);

        // The footer is added first and docked to the bottom; the main grid, added last, fills the
        // remaining space, as a DockPanel's last child does by default.
        var root = new DockPanel();
        var footer = new Border
        {
            Background = dialogRootBackgroundBrush,
            BorderBrush = panelBorder,
            BorderThickness = new Thickness(1, 1, 1, 0),
            Padding = new Thickness(12, 8, 12, 8)
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonPanel.Children.Add(resetButton);
        buttonPanel.Children.Add(cancelButton);
        buttonPanel.Children.Add(applyButton);
        footer.Child = buttonPanel;

        root.Children.Add(footer);
        root.Children.Add(mainGrid);

        dialog.Content = root;
        // Closed is subscribed before ShowDialog, which blocks until the window closes, so this
        // method returns only after the dialog is gone.
        dialog.Closed += OnSettingsDialogClosed;
        dialog.ShowDialog();
    }

    // Raised while code, not the user, sets the compact mode check or the profile combo.
    private bool updatingCompactInterfaceFromWindows;
    /// <summary>
    /// Set only by SelectInterfaceResolutionProfile; while it is set, the compact box handlers
    /// refresh instead of forcing the Manual profile.
    /// </summary>
    private bool updatingInterfaceResolutionControls;

    // Selects the profile combo item tagged with the given profile; the combo's SelectionChanged
    // refreshes the compact mode controls.
    internal void SelectInterfaceResolutionProfile(string profile)
    {
        // The flag is held only while the selection changes, and finally clears it even if a
        // handler throws. A profile that no item carries makes FirstOrDefault return null, which
        // clears the selection.
        updatingInterfaceResolutionControls = true;
        try
        {
            interfaceResolutionProfileCombo.SelectedItem = interfaceResolutionProfileCombo.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag as string, profile, StringComparison.Ordinal));
        }
        finally
        {
            updatingInterfaceResolutionControls = false;
        }
    }

    // Stores the profile selected in the combo and lets the main window apply it at once.
    internal void ApplyInterfaceResolutionProfileNow()
    {
        // A combo with no selection counts as Auto; the normalized profile is stored before the
        // main window's apply call, so that call runs with it in place.
        owner._uiPreferences.InterfaceResolutionProfile = NormalizeInterfaceResolutionProfile(
            (interfaceResolutionProfileCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? InterfaceResolutionProfileAuto);
        owner.ApplyAutomaticInterfaceResolutionProfileAfterDisplayChange();
    }

    // Returns the chosen folder, or an empty string when the picker is cancelled.
    internal string ChooseFolderWithNativeDialog(string initialFolder)
    {
        // ShowDialog gets the settings window as owner, so the picker is modal over it, and any
        // result other than true counts as cancelled.
        var folderDialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Loc.T("Cartella predefinita per le esportazioni"),
            InitialDirectory = initialFolder,
            Multiselect = false
        };
        return folderDialog.ShowDialog(dialog) == true ? folderDialog.FolderName : string.Empty;
    }

    // _uiPreferences is stored through the app configuration file.
    internal void SaveUiPreferences()
    {
        // The main window's current state is captured into the configuration first, then the whole
        // configuration is written to disk.
        owner.CaptureCurrentConfigurationIntoAppConfig();
        owner.SaveAppConfigurationToDisk();
    }

    // A whole number from the box, held to min..max; text that is not a number gives fallback.
    private static int ReadInterval(TextBox box, int fallback, int min, int max)
    {
        // Trims first and accepts only integer text. With min 1 and max 120, ' 30 ' reads 30,
        // '200' reads 120 and '0' reads 1, while '3.5', empty or null text give the fallback.
        return int.TryParse(box.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, min, max)
            : fallback;
    }

    // Reads "2,5" and "2.5" alike; text that is not a number reads as 0.
    private static double ParseDecimal(string text)
    {
        return TryParseDoubleInvariant(text, out var value) ? value : 0.0;
    }

    // Negative or unreadable values give fallback.
    private static double ReadNonNegativeDouble(TextBox box, double fallback)
    {
        // '-1' and unreadable text give the fallback, while '0' is kept.
        return TryParseDoubleInvariant(box.Text, out var value) && value >= 0.0 ? value : fallback;
    }

    // The handle size combo lists Compact, Normal and Large in this order.
    private static int GetSelectionHandleSizeIndex(SelectionHandleSizeMode mode) => mode switch
    {
        SelectionHandleSizeMode.Compact => 0,
        SelectionHandleSizeMode.Large => 2,
        _ => 1
    };

    /// <summary>
    /// Inverse of GetSelectionHandleSizeIndex; any index other than 0 or 2, including -1 for no
    /// selection, reads as Normal.
    /// </summary>
    private static SelectionHandleSizeMode GetSelectionHandleSizeFromIndex(int index) => index switch
    {
        0 => SelectionHandleSizeMode.Compact,
        2 => SelectionHandleSizeMode.Large,
        _ => SelectionHandleSizeMode.Normal
    };
}

    // Trims the entries in place and drops blanks and case-insensitive repeats, keeping the order.
    private static void NormalizeEditableStringList(List<string> values)
    {
        // Blanks are dropped before trimming, and Distinct keeps the first of each
        // case-insensitive repeat: ' a ', 'A', '' and 'b' become 'a' and 'b'. The caller's list
        // object is cleared and refilled, not replaced.
        var normalized = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        values.Clear();
        values.AddRange(normalized);
    }
}
