using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Mitania;

public partial class MainWindow
{
    // Same ranges as the cut tabs and perforation dialog applies to the selection.
    private const double MinCutTabsWidthMm = 0.1;
    /// <summary>
    /// Tab widths must fall between 0.1 and 50 mm when the tabs dialog saves, and the lower bound
    /// is checked again after rounding to decide whether tabs turn on.
    /// </summary>
    private const double MaxCutTabsWidthMm = 50.0;
    /// <summary>
    /// Perforation uses one shared range, 0.1 to 200 mm, for both the cut length and the uncut gap
    /// length.
    /// </summary>
    private const double MinPerforationLaserMm = 0.1;
    private const double MaxPerforationLaserMm = 200.0;

    /// <summary>
    /// Math.Round without a MidpointRounding argument rounds midpoints to even; at 3 decimals
    /// 12.34567 becomes 12.346, so saved values keep at most thousandths of a millimetre.
    /// </summary>
    private static double RoundMm(double value, int decimals) => Math.Round(value, decimals);

    /// <summary>
    /// Builds the perforation dialog entirely in code as a modal window over the main window.
    /// Runtime state changes only through SetPerforationRuntimeState, either from Disable or from a
    /// Save whose inputs pass validation; Cancel or closing the window leaves it as it was.
    /// </summary>
    private void OpenPerforationSettings_Click(object sender, RoutedEventArgs e)
    {
        // When the advanced CAM feature is not available the method returns before any dialog is
        // built, so nothing below runs.
        if (!EnsureFeatureAvailable(Mitania.Licensing.ProductFeature.AdvancedCam, "Taglio tratteggiato")) return;

        // The config is normalized and the perforation runtime fields are set up before anything
        // reads them, because the state box and both text boxes are filled from
        // _perforationRuntimeCutMm and _perforationRuntimeGapMm.
        _appConfig.Normalize();
        EnsurePerforationRuntimeState();

        // Width stays fixed while SizeToContent.Height lets the window grow with the wrapped text;
        // it never shrinks below 360 and cannot be resized by the user.
        Window dialog = new()
        {
            Title = Loc.T("Perforation mode"),
            Owner = this,
            Width = 450,
            MinHeight = 360,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };

        // Each brush is taken from the application resources when the key exists and holds a
        // Brush; otherwise the fixed RGB fallback keeps the dialog in a dark palette.
        dialog.Background = TryFindResource("PanelBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(31, 35, 41));
        Brush secondaryBackground = TryFindResource("SecondaryPanelBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(41, 47, 55));
        Brush borderBrush = TryFindResource("AppBorderBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(78, 88, 102));
        Brush primaryText = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.WhiteSmoke;
        Brush secondaryText = TryFindResource("SecondaryTextBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(190, 198, 210));
        Brush warningText = TryFindResource("WarningPanelTextBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(255, 210, 120));
        // Both styles may be null; the code below checks them before applying and falls back to
        // setting colours directly.
        Style? smallDarkTextBoxStyle = TryFindResource("SmallDarkTextBoxStyle") as Style;
        Style? sidebarButtonStyle = TryFindResource("SidebarButtonStyle") as Style;

        StackPanel panel = new() { Margin = new Thickness(16) };

        TextBlock title = new()
        {
            Text = Loc.T("Perforation mode / taglio tratteggiato"),
            Foreground = primaryText,
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 8)
        };

        TextBlock description = new()
        {
            Text = Loc.T("Alterna tratti tagliati e spazi non tagliati lungo i percorsi di taglio. Utile per pieghe, cartoncino, linee di strappo e marcature meccaniche leggere."),
            Foreground = secondaryText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };

        Border stateBox = new()
        {
            Background = secondaryBackground,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 10)
        };

        // The status line is built once from the values current at opening and is not refreshed
        // while the dialog is open.
        stateBox.Child = new TextBlock
        {
            Text = _perforationRuntimeEnabled
                ? Loc.F("Dynamic.036", $"Stato attuale: ATTIVO | tratto {Fmt(_perforationRuntimeCutMm)} mm | spazio {Fmt(_perforationRuntimeGapMm)} mm")
                : Loc.K("CAM.Perforation.StateDisabled"),
            Foreground = primaryText,
            TextWrapping = TextWrapping.Wrap
        };

        // Two columns: labels take the remaining width and the inputs sit in a fixed 110-unit
        // column; row 0 holds the cut length, row 1 the gap.
        Grid grid = new() { Margin = new Thickness(0, 0, 0, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        TextBlock cutLabel = new()
        {
            Text = Loc.T("Tratto tagliato (mm)"),
            Foreground = secondaryText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 8)
        };

        TextBox cutBox = new()
        {
            Text = Fmt(_perforationRuntimeCutMm),
            Margin = new Thickness(0, 0, 0, 8),
            MinWidth = 90
        };

        TextBlock gapLabel = new()
        {
            Text = Loc.T("Spazio non tagliato (mm)"),
            Foreground = secondaryText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };

        TextBox gapBox = new()
        {
            Text = Fmt(_perforationRuntimeGapMm),
            MinWidth = 90
        };

        // With the shared text box style missing, each box still gets background, text and border
        // colours so it stays readable on the dark panel.
        foreach (TextBox box in new[] { cutBox, gapBox })
        {
            if (smallDarkTextBoxStyle is not null)
            {
                box.Style = smallDarkTextBoxStyle;
            }
            else
            {
                box.Background = secondaryBackground;
                box.Foreground = primaryText;
                box.BorderBrush = borderBrush;
            }
        }

        Grid.SetRow(cutLabel, 0); Grid.SetColumn(cutLabel, 0);
        Grid.SetRow(cutBox, 0); Grid.SetColumn(cutBox, 1);
        Grid.SetRow(gapLabel, 1); Grid.SetColumn(gapLabel, 0);
        Grid.SetRow(gapBox, 1); Grid.SetColumn(gapBox, 1);

        grid.Children.Add(cutLabel);
        grid.Children.Add(cutBox);
        grid.Children.Add(gapLabel);
        grid.Children.Add(gapBox);

        // The warning-coloured note sits just above the buttons, below the input grid.
        TextBlock note = new()
        {
            Text = Loc.T("Nota tecnica: se perforation mode e tabs sono entrambi attivi sullo stesso taglio, ha priorità perforation mode. Le due logiche di spegnimento laser non vengono sommate."),
            Foreground = warningText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        Button disableButton = new()
        {
            Content = Loc.T("Disattiva"),
            Width = 90,
            Margin = new Thickness(0, 0, 8, 0)
        };

        Button cancelButton = new()
        {
            Content = Loc.T("Annulla"),
            Width = 90,
            Margin = new Thickness(0, 0, 8, 0)
        };

        Button okButton = new()
        {
            Content = Loc.T("Salva e attiva"),
            Width = 118
        };

        if (sidebarButtonStyle is not null)
        {
            disableButton.Style = sidebarButtonStyle;
            cancelButton.Style = sidebarButtonStyle;
            okButton.Style = sidebarButtonStyle;
        }

        // Cancel writes nothing; the DialogResult value is not read, since ShowDialog's return
        // value is ignored further down.
        cancelButton.Click += (_, _) =>
        {
            dialog.DialogResult = false;
            dialog.Close();
        };

        disableButton.Click += (_, _) =>
        {
            // Disabling passes the current cut and gap back unchanged, so only the enabled flag
            // turns off and reopening the dialog shows the same numbers.
            SetPerforationRuntimeState(false, _perforationRuntimeCutMm, _perforationRuntimeGapMm);

            // DialogResult is false here even though the state was changed; the change is already
            // stored by the call above.
            dialog.DialogResult = false;
            dialog.Close();
        };

        // Save checks the cut field first and then the gap; the first failure shows a warning and
        // returns, leaving the dialog open and the state untouched. For example, cut 5 and gap 0
        // fails on the gap, and nothing is saved.
        okButton.Click += (_, _) =>
        {
            if (!TryParseDoubleInRange(cutBox.Text, MinPerforationLaserMm, MaxPerforationLaserMm, out double cut))
            {
                MessageBox.Show(Loc.F("Dynamic.037", $"Inserisci un tratto tagliato valido tra {Fmt(MinPerforationLaserMm)} e {Fmt(MaxPerforationLaserMm)} mm."), Loc.T("Perforation mode"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            if (!TryParseDoubleInRange(gapBox.Text, MinPerforationLaserMm, MaxPerforationLaserMm, out double gap))
            {
                MessageBox.Show(Loc.F("Dynamic.038", $"Inserisci uno spazio non tagliato valido tra {Fmt(MinPerforationLaserMm)} e {Fmt(MaxPerforationLaserMm)} mm."), Loc.T("Perforation mode"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            // Values are stored through RoundMm with 3, in the runtime state and the preferences
            // the job options read.
            SetPerforationRuntimeState(true, RoundMm(cut, 3), RoundMm(gap, 3));

            // Only this path stores enabled = true, and only after both values parsed inside the
            // range.
            dialog.DialogResult = true;
            dialog.Close();
        };

        // Enter in either box raises the OK button's Click event, so it runs the same validation;
        // on failure the dialog simply stays open.
        cutBox.KeyDown += (_, args) => { if (args.Key == Key.Enter) okButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
        gapBox.KeyDown += (_, args) => { if (args.Key == Key.Enter) okButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };

        // Buttons are added left to right as Disable, Cancel, Save, and the panel is
        // right-aligned.
        buttons.Children.Add(disableButton);
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(okButton);

        panel.Children.Add(title);
        panel.Children.Add(description);
        panel.Children.Add(stateBox);
        panel.Children.Add(grid);
        panel.Children.Add(note);
        panel.Children.Add(buttons);

        dialog.Content = panel;
        // ShowDialog blocks until the window closes and its result is discarded; every effect of
        // the dialog happens inside the button handlers.
        dialog.ShowDialog();
    }
    /// <summary>
    /// Same modal pattern as the perforation dialog, for cut tabs: a width in millimetres and a
    /// whole-number count per contour, stored through SetCutTabsRuntimeState.
    /// </summary>
    private void OpenCutTabsSettings_Click(object sender, RoutedEventArgs e)
    {
        // When the advanced CAM feature is not available the method returns before the dialog is
        // built.
        if (!EnsureFeatureAvailable(Mitania.Licensing.ProductFeature.AdvancedCam, "Tabs / ponticelli")) return;

        _appConfig.Normalize();
        // The tabs runtime fields must be set up before the state text and the two boxes read
        // _cutTabsRuntimeWidthMm and _cutTabsRuntimeCount.
        EnsureCutTabsRuntimeState();

        Window dialog = new()
        {
            Title = Loc.T("Tabs / ponticelli taglio"),
            Owner = this,
            Width = 430,
            MinHeight = 360,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };

        dialog.Background = TryFindResource("PanelBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(31, 35, 41));
        Brush secondaryBackground = TryFindResource("SecondaryPanelBackgroundBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(41, 47, 55));
        Brush borderBrush = TryFindResource("AppBorderBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(78, 88, 102));
        Brush primaryText = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.WhiteSmoke;
        Brush secondaryText = TryFindResource("SecondaryTextBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(190, 198, 210));
        Brush warningText = TryFindResource("WarningPanelTextBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(255, 210, 120));
        Style? smallDarkTextBoxStyle = TryFindResource("SmallDarkTextBoxStyle") as Style;
        Style? sidebarButtonStyle = TryFindResource("SidebarButtonStyle") as Style;

        StackPanel panel = new() { Margin = new Thickness(16) };

        TextBlock title = new()
        {
            Text = Loc.T("Tabs / ponticelli di taglio"),
            Foreground = primaryText,
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 8)
        };

        TextBlock description = new()
        {
            Text = Loc.T("Lascia piccoli tratti non tagliati sui contorni chiusi di taglio, così i pezzi non cadono o si spostano durante il lavoro."),
            Foreground = secondaryText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };

        Border stateBox = new()
        {
            Background = secondaryBackground,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 10)
        };

        // The count is formatted with the invariant culture, which matches how countBox is parsed
        // on save.
        stateBox.Child = new TextBlock
        {
            Text = _cutTabsRuntimeEnabled
                ? Loc.F("Dynamic.038", $"Stato attuale: ATTIVI | larghezza {Fmt(_cutTabsRuntimeWidthMm)} mm | numero {_cutTabsRuntimeCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}")
                : Loc.K("CAM.Tabs.StateDisabled"),
            Foreground = primaryText,
            TextWrapping = TextWrapping.Wrap
        };

        Grid grid = new() { Margin = new Thickness(0, 0, 0, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        TextBlock widthLabel = new()
        {
            Text = Loc.T("Larghezza tab (mm)"),
            Foreground = secondaryText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 8)
        };

        TextBox widthBox = new()
        {
            Text = Fmt(_cutTabsRuntimeWidthMm),
            Margin = new Thickness(0, 0, 0, 8),
            MinWidth = 90
        };

        // Each box gets the shared style when it exists, or direct colours otherwise, the same
        // fallback rule the perforation dialog applies in a loop.
        if (smallDarkTextBoxStyle is not null)
        {
            widthBox.Style = smallDarkTextBoxStyle;
        }
        else
        {
            widthBox.Background = secondaryBackground;
            widthBox.Foreground = primaryText;
            widthBox.BorderBrush = borderBrush;
        }

        TextBlock countLabel = new()
        {
            Text = Loc.T("Numero tabs per contorno"),
            Foreground = secondaryText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };

        // The box starts with the stored count as plain invariant digits, so saving unchanged
        // reparses the same value.
        TextBox countBox = new()
        {
            Text = _cutTabsRuntimeCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            MinWidth = 90
        };

        if (smallDarkTextBoxStyle is not null)
        {
            countBox.Style = smallDarkTextBoxStyle;
        }
        else
        {
            countBox.Background = secondaryBackground;
            countBox.Foreground = primaryText;
            countBox.BorderBrush = borderBrush;
        }

        Grid.SetRow(widthLabel, 0);
        Grid.SetColumn(widthLabel, 0);
        Grid.SetRow(widthBox, 0);
        Grid.SetColumn(widthBox, 1);

        Grid.SetRow(countLabel, 1);
        Grid.SetColumn(countLabel, 0);
        Grid.SetRow(countBox, 1);
        Grid.SetColumn(countBox, 1);

        grid.Children.Add(widthLabel);
        grid.Children.Add(widthBox);
        grid.Children.Add(countLabel);
        grid.Children.Add(countBox);

        TextBlock note = new()
        {
            Text = Loc.T("Nota tecnica: il posizionamento è automatico e distribuito in modo uniforme. Il posizionamento manuale sul canvas sarà gestito in una fase successiva."),
            Foreground = warningText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        Button disableButton = new()
        {
            Content = Loc.T("Disattiva"),
            Width = 90,
            Margin = new Thickness(0, 0, 8, 0)
        };

        Button cancelButton = new()
        {
            Content = Loc.T("Annulla"),
            Width = 90,
            Margin = new Thickness(0, 0, 8, 0)
        };

        Button okButton = new()
        {
            Content = Loc.T("Salva e attiva"),
            Width = 118
        };

        if (sidebarButtonStyle is not null)
        {
            disableButton.Style = sidebarButtonStyle;
            cancelButton.Style = sidebarButtonStyle;
            okButton.Style = sidebarButtonStyle;
        }

        cancelButton.Click += (_, _) =>
        {
            dialog.DialogResult = false;
            dialog.Close();
        };

        disableButton.Click += (_, _) =>
        {
            // Disabling keeps the stored width and count and only clears the enabled flag.
            SetCutTabsRuntimeState(false, _cutTabsRuntimeWidthMm, _cutTabsRuntimeCount);

            dialog.DialogResult = false;
            dialog.Close();
        };

        okButton.Click += (_, _) =>
        {
            // An out-of-range or unparsable width stops the save with a warning and keeps the
            // dialog open.
            if (!TryParseDoubleInRange(widthBox.Text, MinCutTabsWidthMm, MaxCutTabsWidthMm, out double width))
            {
                MessageBox.Show(Loc.F("Dynamic.041", $"Inserisci una larghezza tab valida tra {Fmt(MinCutTabsWidthMm)} e {Fmt(MaxCutTabsWidthMm)} mm."), Loc.T("Tabs / ponticelli"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            // The text is trimmed and parsed as an invariant integer: "3" and "+3" pass, while
            // "3.0" or "13" fail and show a warning without saving.
            if (!int.TryParse(countBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) || count < 0 || count > 12)
            {
                MessageBox.Show(Loc.T("Inserisci un numero tabs valido tra 0 e 12."), Loc.T("Tabs / ponticelli"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            // A count of 0 is accepted but leaves tabs disabled; the width is still saved. Tabs are
            // on only when there is at least one tab and the rounded width is not below
            // MinCutTabsWidthMm.
            double roundedWidth = RoundMm(width, 3);
            // Example: width 2.5 with count 0 stores disabled, 2.5, 0; width 2.5 with count 4
            // stores enabled, 2.5, 4.
            SetCutTabsRuntimeState(count > 0 && roundedWidth >= MinCutTabsWidthMm, roundedWidth, count);

            dialog.DialogResult = true;
            dialog.Close();
        };

        // Enter in either field triggers the same OK path, including both validations.
        widthBox.KeyDown += (_, args) => { if (args.Key == Key.Enter) okButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
        countBox.KeyDown += (_, args) => { if (args.Key == Key.Enter) okButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };

        buttons.Children.Add(disableButton);
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(okButton);

        panel.Children.Add(title);
        panel.Children.Add(description);
        panel.Children.Add(stateBox);
        panel.Children.Add(grid);
        panel.Children.Add(note);
        panel.Children.Add(buttons);

        dialog.Content = panel;
        // The dialog's outcome is not used after it closes; state has already been written by the
        // handlers.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Reads the selected item as an integer. For a ComboBoxItem the Tag's text wins over its
    /// Content, and any other item uses ToString. For example, Tag "3" with Content "Three" gives
    /// 3. A null combo box, no selection or unparsable text returns fallback.
    /// </summary>
    private static int GetSelectedComboBoxInt(ComboBox comboBox, int fallback)
    {
        object? selected = comboBox?.SelectedItem;
        // A ComboBoxItem with a null Tag falls through to its Content; when both are null, raw is
        // null and TryEvaluateIntegerInput decides the result.
        string? raw = selected is ComboBoxItem item
            ? item.Tag?.ToString() ?? item.Content?.ToString()
            : selected?.ToString();

        return TryEvaluateIntegerInput(raw, out int value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Selects the first item whose text matches value ignoring case, using the same
    /// Tag-before-Content rule as GetSelectedComboBoxInt. With no match the current selection is
    /// left as it was. comboBox must not be null here.
    /// </summary>
    private static void SelectComboBoxText(ComboBox comboBox, string value)
    {
        for (int i = 0; i < comboBox.Items.Count; i++)
        {
            object item = comboBox.Items[i];
            string? text = item is ComboBoxItem cbi
                ? cbi.Tag?.ToString() ?? cbi.Content?.ToString()
                : item?.ToString();

            // Because Tag takes precedence, an item with Tag "a" and Content "b" matches only "a".
            if (string.Equals(text, value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Returns true with an empty warning when the job fits. Otherwise it fills warning with a
    /// message and returns false. All planned paths are converted to machine coordinates and
    /// bounded; the start mode chooses whether only the job's size or each point's position is
    /// compared.
    /// </summary>
    private bool ValidateMainLaserJobInsideMachineArea(MainWindow.LaserJobSummary summary, MainWindow.LaserJobOptions options, out string warning)
    {
        warning = string.Empty;
        // Nothing is checked when there are no planned paths or when
        // ShouldEvaluateOutsideMachineArea says the check is off.
        if (summary.PlannedPaths.Count == 0 || !ShouldEvaluateOutsideMachineArea()) return true;

        List<Point> machinePoints = summary.PlannedPaths
            .SelectMany(path => ConvertCanvasPathToJobMachinePath(path.CanvasPath, options, summary.Bounds))
            .ToList();
        // If the conversion produced no points there is nothing to measure, so the job passes.
        if (machinePoints.Count == 0) return true;

        Rect jobRect = BuildPointBounds(machinePoints);
        // For any start mode other than absolute coordinates only width and height are compared,
        // not position. The 0.01 mm tolerance lets a 300.005 mm job pass on a 300 mm area, while
        // 300.02 mm fails.
        if (options.StartMode != MainWindow.LaserJobStartMode.AbsoluteCoordinates)
        {
            if (jobRect.Width > options.MachineWidth + 0.01 || jobRect.Height > options.MachineHeight + 0.01)
            {
                warning = $"Il lavoro misura {Fmt(jobRect.Width)} x {Fmt(jobRect.Height)} mm e supera l'area macchina configurata di {Fmt(options.MachineWidth)} x {Fmt(options.MachineHeight)} mm. Ridimensionalo prima di avviare il laser.";
                return false;
            }

            return true;
        }

        // In absolute mode each converted point is tested against the configured area; maxOverflow
        // only feeds the warning text.
        double maxOverflow = CalculateMaxOutsideMachineOverflow(machinePoints, options);
        // One point outside the area is enough to reject the job, even when the bounding
        // rectangle's size would fit.
        if (machinePoints.Any(point => IsMachinePointOutsideConfiguredArea(point, options)))
        {
            warning = $"Il job esce dall'area macchina. Ingombro macchina X{Fmt(jobRect.Left)}-{Fmt(jobRect.Right)} Y{Fmt(jobRect.Top)}-{Fmt(jobRect.Bottom)}, area configurata {Fmt(options.MachineWidth)} x {Fmt(options.MachineHeight)} mm, sforamento massimo {Fmt(maxOverflow)} mm. Correggi posizione/dimensione o area macchina prima di avviare il laser.";
            return false;
        }

        return true;
    }
    /// <summary>
    /// Shorthand that returns only TotalTime from EstimateMainLaserDurationDetailed; note that
    /// options come before summary here, the reverse of the validation method above.
    /// </summary>
    private TimeSpan EstimateMainLaserDuration(MainWindow.LaserJobOptions options, MainWindow.LaserJobSummary summary)
    {
        return EstimateMainLaserDurationDetailed(options, summary).TotalTime;
    }
}
