// Members written against types and members that exist nowhere in the tree; nothing built calls them. This file stays out of the build.
using System.IO.Compression;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Mitania.Localization;
using System.Windows.Shapes;
using SkiaSharp;
using Path = System.Windows.Shapes.Path;

namespace Mitania;

public partial class MainWindow
{
    private void OpenTemplateGeneratorDialog()
    {
        // The dialog opens 780 wide, under the 790 threshold in ApplyResponsiveLayout, so it
        // starts in the stacked compact layout until the user widens it past 790.
        var dialog = CreateDialogWindow(Loc.T("Board Generator"), 780, 690);

        // The grid starts in the wide layout: a fixed sidebar column for controls and a star
        // column for the preview, with the second row collapsed to zero height.
        // ApplyResponsiveLayout rewrites these same four definitions by index, so their count and
        // order must stay as built here.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CompactRightSidebarWidth) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });

        // The Cancel and Create buttons sit in a right-aligned row that is docked to the bottom of
        // the root DockPanel further down.
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };

        var cancelButton = new System.Windows.Controls.Button
        {
            Content = Loc.T("Cancel"),
            Width = 110,
            Height = 36,
            Style = (Style)FindResource("GlassDarkButtonStyle"),
            Margin = new Thickness(0, 0, 10, 0)
        };
        var okButton = new System.Windows.Controls.Button
        {
            Content = Loc.T("Create"),
            Width = 110,
            Height = 36,
            Style = (Style)FindResource("GlassButtonStyle")
        };
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(okButton);

        // CreatePreviewPanel and CreateSummaryPanel hand back the canvas and the summary text
        // through out parameters. UpdatePreview later draws into both of them on every input
        // change.
        var previewPanel = new StackPanel();
        previewPanel.Children.Add(AddSection(Loc.T("Preview"), CreatePreviewPanel(out var previewCanvas)));
        previewPanel.Children.Add(AddSection(Loc.T("Summary"), CreateSummaryPanel(out var summaryText)));

        // Horizontal scrolling is disabled, so the fields wrap or shrink to the column width
        // instead of widening the controls column.
        var controlsScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 0, 8, 0)
        };
        var previewBorder = new Border
        {
            Child = previewPanel
        };

        var controlsSectionPanel = new StackPanel();
        // Each default text here matches the fallback value that UpdatePreview substitutes when
        // parsing fails. A blank or invalid box therefore previews the same template as the
        // untouched dialog.
        var columnsBox = AddField(controlsSectionPanel, Loc.T("Number of X modules"), "2");
        var rowsBox = AddField(controlsSectionPanel, Loc.T("Number of Y modules"), "2");
        var widthBox = AddField(controlsSectionPanel, Loc.T("Module width (mm)"), "32.5");
        var heightBox = AddField(controlsSectionPanel, Loc.T("Module height (mm)"), "32.5");
        var marginBox = AddField(controlsSectionPanel, Loc.T("X/Y distance between modules (mm)"), "10");
        var holeDiameterBox = AddField(controlsSectionPanel, Loc.T("Positioning hole diameter (mm)"), "3");
        var holeInsetXBox = AddField(controlsSectionPanel, Loc.T("Hole X internal distance from module edge (mm)"), "7.5");
        var holeInsetYBox = AddField(controlsSectionPanel, Loc.T("Hole Y internal distance from module edge (mm)"), "7.5");

        // Each check box is styled through ApplyTemplateTickCheckBoxColorsToDialog right after it
        // is created. Every state change also re-renders the preview, through the handlers
        // attached near the end of the method.
        var borderCheckBox = new System.Windows.Controls.CheckBox
        {
            Content = Loc.T("Keep yellow border outside the design"),
            IsChecked = true,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        ApplyTemplateTickCheckBoxColorsToDialog(borderCheckBox);

        var cutBorderCheckBox = new System.Windows.Controls.CheckBox
        {
            Content = Loc.T("Line: Cut outer border when positioning holes are present"),
            IsChecked = true,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush")
        };
        ApplyTemplateTickCheckBoxColorsToDialog(cutBorderCheckBox);

        var centerCheck = new System.Windows.Controls.CheckBox
        {
            Content = Loc.T("Center layout in the machine area"),
            IsChecked = true,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush")
        };
        ApplyTemplateTickCheckBoxColorsToDialog(centerCheck);

        var centerAxesCheck = new System.Windows.Controls.CheckBox
        {
            Content = Loc.T("Create laser-ready X/Y machine-zero reference"),
            IsChecked = true,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush")
        };
        ApplyTemplateTickCheckBoxColorsToDialog(centerAxesCheck);

        var holesCheckBox = new System.Windows.Controls.CheckBox
        {
            Content = Loc.T("Add positioning holes as Raster red fill rectangles"),
            IsChecked = true,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush")
        };
        ApplyTemplateTickCheckBoxColorsToDialog(holesCheckBox);

        var shortJoinsCheckBox = new System.Windows.Controls.CheckBox
        {
            Content = Loc.T("Manual X/Y overlaps instead of visible connectors"),
            IsChecked = false,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush")
        };
        ApplyTemplateTickCheckBoxColorsToDialog(shortJoinsCheckBox);

        var labelsCheckBox = new System.Windows.Controls.CheckBox
        {
            Content = Loc.T("Add black column/row labels outside the yellow cut mask"),
            IsChecked = true,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush")
        };
        ApplyTemplateTickCheckBoxColorsToDialog(labelsCheckBox);

        // Six of the seven option check boxes go into this section. The manual-overlap box
        // (shortJoinsCheckBox) is not added to any panel here, so it keeps its default of
        // unchecked, but it is still read by the preview and by validation.
        var materialRulerSectionPanel = new StackPanel();
        AddSection(materialRulerSectionPanel, centerCheck);
        AddSection(materialRulerSectionPanel, borderCheckBox);
        AddSection(materialRulerSectionPanel, cutBorderCheckBox);
        AddSection(materialRulerSectionPanel, centerAxesCheck);
        AddSection(materialRulerSectionPanel, holesCheckBox);
        AddSection(materialRulerSectionPanel, labelsCheckBox);
        // The ruler panel is filled here but is not added to templatePanel, the panel that becomes
        // the scroll viewer's content. Its controls are still read on every preview and on Create.
        var rulerSectionPanel = new StackPanel();
        var rulerCheckBox = new System.Windows.Controls.CheckBox
        {
            Content = Loc.T("Add a rigid laser-ready rectangular ruler"),
            IsChecked = true,
            Foreground = (System.Windows.Media.Brush)FindResource("TextBrush")
        };
        ApplyTemplateTickCheckBoxColorsToDialog(rulerCheckBox);
        AddSection(rulerSectionPanel, rulerCheckBox);
        // This AddField overload takes a prepared combo box instead of default text, and it
        // returns that combo so it can be passed to the ruler readers.
        var rulerPlacementCombo = AddField(rulerSectionPanel, Loc.T("Ruler placement"), CreateTemplateRulerPlacementCombo(TemplateRulerPlacementMode.Tray));
        var rulerPitchBox = AddField(rulerSectionPanel, Loc.T("mm between adjacent ticks"), "3");
        var rulerTickLengthBox = AddField(rulerSectionPanel, Loc.T("Tick length (mm)"), "2");
        var rulerCountBox = AddField(rulerSectionPanel, Loc.T("Number of ruler pieces (0 = auto)"), "0");
        var rulerSpacingBox = AddField(rulerSectionPanel, Loc.T("Gap between ruler pieces (mm)"), "0");
        var rulerLineThicknessBox = AddField(rulerSectionPanel, Loc.T("Ruler line thickness (mm)"), "0.35");
        var rulerEdgeCombo = AddField(rulerSectionPanel, Loc.T("Tick edge"), CreateTemplateRulerEdgeCombo(TemplateRulerTickEdgeMode.Bottom));
        var rulerConnectorCombo = AddField(rulerSectionPanel, Loc.T("Positive Xm rigid connector"), CreateTemplateRulerConnectorCombo(TemplateRulerConnectorMode.Tongue));
        var rulerLabelEveryBox = AddField(rulerSectionPanel, Loc.T("Numeric tick label every N ticks"), "10");

        // For the two count fields the last argument is 0, and the 1 to 12 range matches the check
        // on columns and rows in TryReadTemplateGeneratorSettingsFromControls.
        SetupNumericTextBox(columnsBox, 1, 12, 0);
        SetupNumericTextBox(rowsBox, 1, 12, 0);
        SetupNumericTextBox(widthBox, 1, 1000, 1);
        SetupNumericTextBox(heightBox, 1, 1000, 1);
        SetupNumericTextBox(marginBox, 0, 200, 1);
        SetupNumericTextBox(holeDiameterBox, 0.5, 20, 1);
        SetupNumericTextBox(holeInsetXBox, 0.5, 100, 1);
        SetupNumericTextBox(holeInsetYBox, 0.5, 100, 1);
        SetupNumericTextBox(rulerPitchBox, 0.25, 100, 1);
        SetupNumericTextBox(rulerTickLengthBox, 0.25, 25, 1);
        SetupNumericTextBox(rulerCountBox, 0, 12, 0);
        SetupNumericTextBox(rulerSpacingBox, 0, 100, 1);
        SetupNumericTextBox(rulerLineThicknessBox, 0.02, 20, 2);
        SetupNumericTextBox(rulerLabelEveryBox, 0, 1000, 0);

        // Chooses between the two layouts from the current width. ActualWidth is still 0 before
        // the dialog is measured, so the requested Width is used instead. Under 790 the controls
        // and the preview are stacked in one full-width column. Otherwise they sit side by side,
        // with the second row collapsed.
        void ApplyResponsiveLayout()
        {
            var dialogWidth = dialog.ActualWidth > 0 ? dialog.ActualWidth : dialog.Width;
            var compactLayout = dialogWidth < 790;

            if (compactLayout)
            {
                body.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                body.ColumnDefinitions[1].Width = new GridLength(0);
                body.RowDefinitions[0].Height = GridLength.Auto;
                body.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);

                Grid.SetColumn(controlsScroll, 0);
                Grid.SetColumnSpan(controlsScroll, 2);
                Grid.SetRow(controlsScroll, 0);
                controlsScroll.Margin = new Thickness(0, 0, 0, 12);
                // The controls height is capped at 43% of the dialog height, clamped between 220
                // and 310. At 690 high this gives 296.7. Before the first layout pass ActualHeight
                // is 0, so the cap falls to 220.
                controlsScroll.MaxHeight = Math.Max(220, Math.Min(310, dialog.ActualHeight * 0.43));

                Grid.SetColumn(previewBorder, 0);
                Grid.SetColumnSpan(previewBorder, 2);
                Grid.SetRow(previewBorder, 1);
            }
            else
            {
                body.ColumnDefinitions[0].Width = new GridLength(CompactRightSidebarWidth);
                body.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                body.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                body.RowDefinitions[1].Height = new GridLength(0);

                Grid.SetColumn(controlsScroll, 0);
                Grid.SetColumnSpan(controlsScroll, 1);
                Grid.SetRow(controlsScroll, 0);
                controlsScroll.Margin = new Thickness(0, 0, 8, 0);
                // In the wide layout the controls column fills its whole row, so the cap set in
                // compact mode is lifted.
                controlsScroll.MaxHeight = double.PositiveInfinity;

                Grid.SetColumn(previewBorder, 1);
                Grid.SetColumnSpan(previewBorder, 1);
                Grid.SetRow(previewBorder, 0);
            }
        }

        // Re-renders the preview from whatever the fields hold right now. It never blocks on bad
        // input: each value that fails to parse falls back to its dialog default, and no range
        // check is applied. For example, "abc" in the columns box previews 2 columns, while "15"
        // previews 15, a value that Create would reject.
        void UpdatePreview()
        {
            // The counts are parsed as invariant integers, so a decimal such as "2.5" fails and
            // falls back to 2.
            var hasColumns = int.TryParse(columnsBox.Text.Trim().Replace(',', '.'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var columns);
            var hasRows = int.TryParse(rowsBox.Text.Trim().Replace(',', '.'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rows);
            var hasWidth = TryParseDoubleInvariant(widthBox.Text, out var width);
            var hasHeight = TryParseDoubleInvariant(heightBox.Text, out var height);
            var hasMargin = TryParseDoubleInvariant(marginBox.Text, out var margin);
            var hasHoleDiameter = TryParseDoubleInvariant(holeDiameterBox.Text, out var holeDiameter);
            var hasHoleInsetX = TryParseDoubleInvariant(holeInsetXBox.Text, out var holeInsetX);
            var hasHoleInsetY = TryParseDoubleInvariant(holeInsetYBox.Text, out var holeInsetY);

            // The single distance field feeds both MarginX and MarginY, so X and Y spacing are
            // always equal.
            var settings = new TemplateGeneratorSettings
            {
                Columns = hasColumns ? columns : 2,
                Rows = hasRows ? rows : 2,
                Width = hasWidth ? width : 32.5,
                Height = hasHeight ? height : 32.5,
                MarginX = hasMargin ? margin : 10,
                MarginY = hasMargin ? margin : 10,
                HoleDiameter = hasHoleDiameter ? holeDiameter : 3,
                HoleInsetX = hasHoleInsetX ? holeInsetX : 7.5,
                HoleInsetY = hasHoleInsetY ? holeInsetY : 7.5,
                CreateOutsideYellowBorder = borderCheckBox.IsChecked == true,
                CutOuterBorder = cutBorderCheckBox.IsChecked == true,
                CenterInMachineArea = centerCheck.IsChecked == true,
                AddPositioningHolesRed = holesCheckBox.IsChecked == true,
                ManualXYJoins = shortJoinsCheckBox.IsChecked == true,
                AddColumnRowLabels = labelsCheckBox.IsChecked == true
            };

            // The ruler is drawn only when TryGetTemplateRulerSettingsFromControls succeeds.
            // Otherwise null is passed, the preview shows the template without a ruler, and the
            // ruler error is discarded.
            RenderTemplateGeneratorPreview(previewCanvas, settings, summaryText, centerAxesCheck.IsChecked == true, TryGetTemplateRulerSettingsFromControls(rulerCheckBox, rulerPlacementCombo, rulerPitchBox, rulerTickLengthBox, rulerCountBox, rulerSpacingBox, rulerLineThicknessBox, rulerEdgeCombo, rulerConnectorCombo, rulerLabelEveryBox, out var previewRuler, out _) ? previewRuler : null);
        }

        // Setting DialogResult closes the modal dialog and makes ShowDialog return false.
        cancelButton.Click += (_, _) => dialog.DialogResult = false;
        // Runs in order: validate the template, validate the ruler against that template, build
        // the items, reject an empty result, check the fit, offset the items, save an undo
        // snapshot, add the items, then select and close. Every failure shows a warning and
        // returns with the dialog still open, so the user can correct the input.
        okButton.Click += (_, _) =>
        {
            if (!TryReadTemplateGeneratorSettingsFromControls(
                    columnsBox,
                    rowsBox,
                    widthBox,
                    heightBox,
                    marginBox,
                    holeDiameterBox,
                    holeInsetXBox,
                    holeInsetYBox,
                    borderCheckBox,
                    cutBorderCheckBox,
                    centerCheck,
                    holesCheckBox,
                    shortJoinsCheckBox,
                    labelsCheckBox,
                    out var createdTemplate,
                    out var error))
            {
                LocalizedMessageBox.Show(
                    error ?? Loc.T("Check the template generator parameters."),
                    Loc.T("Template generator"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The ruler is validated only after the template succeeds, because the ruler reader
            // takes the validated createdTemplate as input.
            if (!TryReadTemplateRulerSettingsFromControls(rulerCheckBox, rulerPlacementCombo, rulerPitchBox, rulerTickLengthBox, rulerCountBox, rulerSpacingBox, rulerLineThicknessBox, rulerEdgeCombo, rulerConnectorCombo, rulerLabelEveryBox, createdTemplate, out var createdRuler, out var rulerError))
            {
                LocalizedMessageBox.Show(rulerError ?? Loc.T("Check the ruler parameters."), Loc.T("Template generator"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var centerAxes = centerAxesCheck.IsChecked == true;

            // The border-mode flag is derived from the yellow-border check box on its own,
            // separately from the CreateOutsideYellowBorder field already stored in the settings.
            var mode = GetTemplateBorderCountsAsWorkMode(borderCheckBox);
            var centerMarkMode = GetTemplateCenterMarkMode();
            var createdItems = CreateTemplateGeneratorItems(createdTemplate, mode, centerMarkMode, centerAxes, createdRuler);

            // This guard also protects the createdItems[0] access further down.
            if (createdItems.Count == 0)
            {
                LocalizedMessageBox.Show(Loc.T("The template did not produce valid items."), Loc.T("Template generator"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var (machineWidth, machineHeight) = GetConfiguredMachineArea();
            // The settings' Width and Height must each fit at least 10 mm inside the configured
            // machine area. On a 400 × 300 area, for example, a Width above 390 is rejected.
            if (createdTemplate.Width > machineWidth - 10 || createdTemplate.Height > machineHeight - 10)
            {
                LocalizedMessageBox.Show(
                    string.Format(Loc.T("Dynamic.138", "The template does not fit within the configured machine area.\n\nTemplate size: {0} × {1} mm\nMachine area: {2} × {3} mm\n\nReduce measurements, margins, or the number of elements."), Fmt(createdTemplate.Width), Fmt(createdTemplate.Height), Fmt(machineWidth), Fmt(machineHeight)),
                    Loc.T("Template generator"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Centring places the block at half the leftover space, but never closer than 5 mm to
            // the origin. Example: a 400 wide area and Width 32.5 give (400 − 32.5) / 2 = 183.75.
            // With centring off, both axes start at 5 mm.
            double targetStartX = centerCheck.IsChecked == true
                ? Math.Max(5, (machineWidth - createdTemplate.Width) / 2.0)
                : 5;
            double targetStartY = centerCheck.IsChecked == true
                ? Math.Max(5, (machineHeight - createdTemplate.Height) / 2.0)
                : 5;

            // The items are moved as a group to the computed start point before any of them is
            // added to the workspace.
            ShiftGeneratedItems(createdItems, targetStartX, targetStartY);

            // The snapshot is taken before the first AddWorkspaceItem, so one undo removes the
            // whole generated set together.
            SaveStateForUndo("TemplateGenerator_Click");
            foreach (var item in createdItems)
                AddWorkspaceItem(item);

            // Only the first generated item is selected. The count check above guarantees that it
            // exists.
            SelectItem(createdItems[0]);
            // Closing the dialog does not stop this handler: the status message below still runs
            // after DialogResult is set.
            dialog.DialogResult = true;
            UpdateStatus(string.Format(Loc.T("Dynamic.139", "Template generated: {0} × {1} elements over {2} × {3} mm."), createdTemplate.Columns, createdTemplate.Rows, Fmt(createdTemplate.Width), Fmt(createdTemplate.Height)));
        };

        // Resizing can cross the 790 threshold and change the preview area, so the layout and the
        // preview are both recomputed.
        dialog.SizeChanged += (_, _) =>
        {
            ApplyResponsiveLayout();
            UpdatePreview();
        };

        var templatePanel = new StackPanel();
        // AddSection is used in two forms: with a title it wraps content and returns the section,
        // and with a panel it adds a child to that panel. Here a titled section is built and then
        // added to templatePanel.
        AddSection(templatePanel, AddSection(Loc.T("Materials on tray │ Tray ruler │ Rigid lock"), materialRulerSectionPanel));
        AddSection(templatePanel, AddSection(Loc.T("Template controls"), controlsSectionPanel));

        controlsScroll.Content = templatePanel;

        // The preview border gets the expanded sidebar width as a fixed Width, alongside Stretch
        // alignment.
        previewBorder.Width = GetExpandedRightSidebarWidth();
        previewBorder.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // The initial placement matches the wide layout. ApplyResponsiveLayout may move both
        // elements right after this.
        Grid.SetColumn(controlsScroll, 0);
        Grid.SetRow(controlsScroll, 0);
        body.Children.Add(controlsScroll);
        Grid.SetColumn(previewBorder, 1);
        Grid.SetRow(previewBorder, 0);
        body.Children.Add(previewBorder);

        // The buttons are added first and docked to the bottom, so the body, added last, fills the
        // remaining space.
        var root = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(body);
        dialog.Content = root;

        // The calls before ShowDialog run with ActualWidth and ActualHeight still 0. Loaded
        // repeats them once real sizes are known.
        dialog.Loaded += (_, _) =>
        {
            ApplyResponsiveLayout();
            UpdatePreview();
        };
        // A canvas resize re-renders the preview so the drawing fits the new canvas size.
        previewCanvas.SizeChanged += (_, _) => UpdatePreview();

        // Every text edit re-renders the preview immediately, with no debounce, so each keystroke
        // rebuilds the preview.
        columnsBox.TextChanged += (_, _) => UpdatePreview();
        rowsBox.TextChanged += (_, _) => UpdatePreview();
        widthBox.TextChanged += (_, _) => UpdatePreview();
        heightBox.TextChanged += (_, _) => UpdatePreview();
        marginBox.TextChanged += (_, _) => UpdatePreview();
        holeDiameterBox.TextChanged += (_, _) => UpdatePreview();
        holeInsetXBox.TextChanged += (_, _) => UpdatePreview();
        holeInsetYBox.TextChanged += (_, _) => UpdatePreview();
        // The check boxes need both Checked and Unchecked handlers, because WPF raises only one of
        // them per toggle.
        borderCheckBox.Checked += (_, _) => UpdatePreview();
        borderCheckBox.Unchecked += (_, _) => UpdatePreview();
        cutBorderCheckBox.Checked += (_, _) => UpdatePreview();
        cutBorderCheckBox.Unchecked += (_, _) => UpdatePreview();
        centerCheck.Checked += (_, _) => UpdatePreview();
        centerCheck.Unchecked += (_, _) => UpdatePreview();
        centerAxesCheck.Checked += (_, _) => UpdatePreview();
        centerAxesCheck.Unchecked += (_, _) => UpdatePreview();
        holesCheckBox.Checked += (_, _) => UpdatePreview();
        holesCheckBox.Unchecked += (_, _) => UpdatePreview();
        shortJoinsCheckBox.Checked += (_, _) => UpdatePreview();
        shortJoinsCheckBox.Unchecked += (_, _) => UpdatePreview();
        labelsCheckBox.Checked += (_, _) => UpdatePreview();
        labelsCheckBox.Unchecked += (_, _) => UpdatePreview();
        // The ten ruler controls get their change handlers through one helper, which receives
        // UpdatePreview as its callback.
        WireTemplateRulerPreviewEvents(rulerCheckBox, rulerPlacementCombo, rulerPitchBox, rulerTickLengthBox, rulerCountBox, rulerSpacingBox, rulerLineThicknessBox, rulerEdgeCombo, rulerConnectorCombo, rulerLabelEveryBox, UpdatePreview);
        // This first pass runs before the dialog is shown, using the requested 780 width, so the
        // compact layout and a 220 controls cap are in place for the first frame.
        ApplyResponsiveLayout();
        UpdatePreview();

        // Blocks until a button sets DialogResult or the window is closed.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Replaces an existing workspace item with a power/speed laser test that the user configures
    /// in a dialog. The new test is sized from the item, at least 20 mm on each side, and keeps the
    /// item's position and rotation. createdItem starts as the original item, so every false return
    /// leaves the caller holding the unchanged item.
    /// </summary>
    private bool TryCreateLaserTestFromDialogForItem(WorkspaceItem item, out WorkspaceItem createdItem)
    {
        createdItem = item;

        var settings = CreateDefaultLaserTestSettings(LaserTestKind.PowerSpeed);
        settings.Width = Math.Max(20, item.Width);
        settings.Height = Math.Max(20, item.Height);
        // The border is recomputed from the clamped size, so a 10 × 50 item is treated as 20 × 50
        // when the border is suggested.
        settings.OffsetBorderMm = ResolveSuggestedLaserTestBorderMm(settings.Width, settings.Height, settings.OffsetBorderMm);
        settings.TestInformationPlacementMode = LaserTestInformationPlacementMode.Default;

        // settings is passed by ref, so whatever the user edits in the dialog is what gets
        // generated. A false return means nothing was replaced.
        if (!ShowLaserTestDialog(true, ref settings))
            return false;

        var generatedItems = CreateLaserTestWorkspaceItems(settings);
        if (generatedItems.Count == 0)
            return false;

        // The generated parts are merged into a single item, so the replacement is one workspace
        // item however many parts the test produced.
        var generatedItem = MergeLaserTestItemsIntoOne(generatedItems, Loc.T("Laser test"));
        generatedItem.X = item.X;
        generatedItem.Y = item.Y;
        generatedItem.RotationDegrees = item.RotationDegrees;
        // The merged item's current size becomes its original geometry and the scale is reset to
        // 1, so later scaling is measured from the test as generated and not from the replaced
        // item.
        generatedItem.OriginalGeometryWidth = generatedItem.Width;
        generatedItem.OriginalGeometryHeight = generatedItem.Height;
        generatedItem.ScaleX = 1;
        generatedItem.ScaleY = 1;
        generatedItem.Pivot = PivotMode.Center;

        // The replacement happens before createdItem is reassigned, so createdItem points at the
        // new item only once it is in the workspace.
        ReplaceWorkspaceItem(item, generatedItem);
        createdItem = generatedItem;

        SelectItem(generatedItem);
        return true;
    }

    /// <summary>
    /// Pairs each enum value with a label in declaration order through Zip, which stops at the
    /// shorter sequence. An enum member beyond the three labels would get no entry, and a reordered
    /// enum would show the wrong labels.
    /// </summary>
    private static System.Windows.Controls.ComboBox CreateTemplateRulerPlacementCombo(TemplateRulerPlacementMode selected)
    {
        var combo = new System.Windows.Controls.ComboBox
        {
            Height = 34,
            Width = 320,
            Style = (Style)System.Windows.Application.Current.FindResource("DarkComboBoxStyle"),
            Margin = new Thickness(0, 12, 0, 0)
        };
        combo.ItemsSource = Enum.GetValues(typeof(TemplateRulerPlacementMode)).Cast<TemplateRulerPlacementMode>().Zip(new[] { Loc.T("Inside cut tray (default)"), Loc.T("Inside white operation clamp"), Loc.T("Over material after cut (ruler piece)") }, (mode, label) => new { mode, label }).ToArray();
        // The strings "label" and "mode" must match the anonymous type's property names exactly,
        // or the combo shows nothing and SelectedValue resolves to null.
        combo.DisplayMemberPath = "label";
        combo.SelectedValuePath = "mode";
        // Selection works by matching the enum value through SelectedValuePath, not by the item's
        // position in the list.
        combo.SelectedValue = selected;
        return combo;
    }

    private static System.Windows.Controls.ComboBox CreateTemplateRulerEdgeCombo(TemplateRulerTickEdgeMode selected)
    {
        var combo = new System.Windows.Controls.ComboBox
        {
            Height = 34,
            Width = 320,
            Style = (Style)System.Windows.Application.Current.FindResource("DarkComboBoxStyle"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        // There are two labels, so only the first two tick-edge modes in declaration order appear.
        combo.ItemsSource = Enum.GetValues(typeof(TemplateRulerTickEdgeMode)).Cast<TemplateRulerTickEdgeMode>().Zip(new[] { Loc.T("Bottom edge (internal)"), Loc.T("Top edge (internal)") }, (mode, label) => new { mode, label }).ToArray();
        combo.DisplayMemberPath = "label";
        combo.SelectedValuePath = "mode";
        combo.SelectedValue = selected;
        return combo;
    }

    private static System.Windows.Controls.ComboBox CreateTemplateRulerConnectorCombo(TemplateRulerConnectorMode selected)
    {
        var combo = new System.Windows.Controls.ComboBox
        {
            Height = 34,
            Width = 320,
            Style = (Style)System.Windows.Application.Current.FindResource("DarkComboBoxStyle"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        // There are four labels, matched to the first four connector modes in declaration order.
        combo.ItemsSource = Enum.GetValues(typeof(TemplateRulerConnectorMode)).Cast<TemplateRulerConnectorMode>().Zip(new[] { Loc.T("External tongue on positive side (alignment aid)"), Loc.T("External ball on positive side"), Loc.T("Internal slot/tongue"), Loc.T("Logical junction without a profile") }, (mode, label) => new { mode, label }).ToArray();
        combo.DisplayMemberPath = "label";
        combo.SelectedValuePath = "mode";
        combo.SelectedValue = selected;
        return combo;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure sets error and returns false. On failure
    /// template stays an empty default instance, so callers must check the result before using it.
    /// The error texts are returned as plain strings and the caller shows them as they are.
    /// </summary>
    private bool TryReadTemplateGeneratorSettingsFromControls(
        System.Windows.Controls.TextBox columnsBox,
        System.Windows.Controls.TextBox rowsBox,
        System.Windows.Controls.TextBox widthBox,
        System.Windows.Controls.TextBox heightBox,
        System.Windows.Controls.TextBox marginBox,
        System.Windows.Controls.TextBox holeDiameterBox,
        System.Windows.Controls.TextBox holeInsetXBox,
        System.Windows.Controls.TextBox holeInsetYBox,
        System.Windows.Controls.CheckBox borderCheckBox,
        System.Windows.Controls.CheckBox cutBorderCheckBox,
        System.Windows.Controls.CheckBox centerCheckBox,
        System.Windows.Controls.CheckBox holesCheckBox,
        System.Windows.Controls.CheckBox shortJoinsCheckBox,
        System.Windows.Controls.CheckBox labelsCheckBox,
        out TemplateGeneratorSettings template,
        out string error)
    {
        template = new TemplateGeneratorSettings();
        error = null;

        // Both counts must parse as invariant integers before any range is checked.
        if (!int.TryParse(columnsBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var columns) ||
            !int.TryParse(rowsBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rows))
        {
            error = "Insert integer values for the number of X and Y modules.";
            return false;
        }

        // Both counts must lie between 1 and 12 inclusive, matching the count fields' numeric
        // setup.
        if (columns < 1 || rows < 1 || columns > 12 || rows > 12)
        {
            error = "Use a minimum of 1 and a maximum of 12 modules on X and Y.";
            return false;
        }

        // The chain short-circuits, so one bad field stops parsing and all six measurements share
        // a single error message.
        if (!TryParseDoubleInvariant(widthBox.Text, out var width) ||
            !TryParseDoubleInvariant(heightBox.Text, out var height) ||
            !TryParseDoubleInvariant(marginBox.Text, out var margin) ||
            !TryParseDoubleInvariant(holeDiameterBox.Text, out var holeDiameter) ||
            !TryParseDoubleInvariant(holeInsetXBox.Text, out var holeInsetX) ||
            !TryParseDoubleInvariant(holeInsetYBox.Text, out var holeInsetY))
        {
            error = "Check width, height, distances, and hole center.";
            return false;
        }

        // Zero is rejected but 1000 mm is accepted, so the valid range is (0, 1000].
        if (width <= 0 || width > 1000 || height <= 0 || height > 1000)
        {
            error = "Module width and height must be positive and not exceed 1000 mm.";
            return false;
        }

        if (margin < 0 || margin > 200)
        {
            error = "Independent/equivalent X and Y distances must be between 0 and 200 mm.";
            return false;
        }

        if (holeDiameter < 0.5 || holeDiameter > 20)
        {
            error = "The positioning hole diameter must be between 0.5 and 20 mm.";
            return false;
        }
        // Each hole inset is limited to half of its module side. A 32.5 mm wide module allows an X
        // inset from 0.5 up to 16.25.
        if (holeInsetX < 0.5 || holeInsetX > width / 2 || holeInsetY < 0.5 || holeInsetY > height / 2)
        {
            error = "The positioning hole distance from each edge must be between 0.5 mm and half module.";
            return false;
        }

        // When holes are on, the hole radius plus 0.05 mm must not exceed either inset. A 3 mm
        // hole needs 1.55 mm, so an inset of 1.5 fails and the default 7.5 passes. With holes off,
        // this check is skipped.
        if (holesCheckBox.IsChecked == true && (holeDiameter / 2.0 + 0.05 > holeInsetX || holeDiameter / 2.0 + 0.05 > holeInsetY))
        {
            error = "The hole must lie entirely within the module: increase the hole's inset or reduce its diameter.";
            return false;
        }

        // With manual overlaps on, the count times the distance must reach 1.2 mm on each axis.
        // Two columns at 0.5 mm give 1.0 and fail, while 0.6 mm gives exactly 1.2 and passes.
        if (shortJoinsCheckBox.IsChecked == true && (columns * margin < 1.2 || rows * margin < 1.2))
        {
            error = "Use at least 1.2 mm on each X and Y axis when manual overlaps are enabled.";
            return false;
        }

        // The same distance is copied into MarginX and MarginY, as in the preview.
        template = new TemplateGeneratorSettings
        {
            Columns = columns,
            Rows = rows,
            Width = width,
            Height = height,
            MarginX = margin,
            MarginY = margin,
            HoleDiameter = holeDiameter,
            HoleInsetX = holeInsetX,
            HoleInsetY = holeInsetY,
            CreateOutsideYellowBorder = borderCheckBox.IsChecked == true,
            CutOuterBorder = cutBorderCheckBox.IsChecked == true,
            CenterInMachineArea = centerCheckBox.IsChecked == true,
            AddPositioningHolesRed = holesCheckBox.IsChecked == true,
            ManualXYJoins = shortJoinsCheckBox.IsChecked == true,
            AddColumnRowLabels = labelsCheckBox.IsChecked == true
        };

        return true;
    }

    // The tick box takes the input colours of the theme, like the dialog's text boxes.
    private void ApplyTemplateTickCheckBoxColorsToDialog(System.Windows.Controls.CheckBox checkBox)
    {
        // These brushes are looked up on every call, so the resource keys must exist or
        // FindResource throws.
        checkBox.Background = (System.Windows.Media.Brush)FindResource("InputBackgroundBrush");
        checkBox.BorderBrush = (System.Windows.Media.Brush)FindResource("InputBorderBrush");
    }
}
