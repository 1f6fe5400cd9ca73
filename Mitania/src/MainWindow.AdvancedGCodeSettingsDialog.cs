/*
 * Builds two modal WPF dialogs: an editor for four custom G-code blocks, and the advanced G-code
 * settings window covering path precision, arc fitting, GRBL streaming, job journal and recovery,
 * path order, and header and comment output. The advanced dialog fills its controls from
 * _uiPreferences. It reads them back only when Save is pressed and every field parses; values are
 * then clamped and written to _uiPreferences. Theme brushes and control factories sit in a
 * ProfessionalGCodeSettingsDialogState object. UpdateAdvancedGCodeDialogState hands that object
 * the current controls and asks it to refresh dependent controls and warnings. The advanced dialog
 * can open the custom block editor and passes itself as that editor's owner.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The streamer never keeps fewer than one line in flight, so that is the lowest value the
        /// dialog accepts.
        /// </summary>
        private const int MinimumSafeLinesInFlight = 1;

        /// <summary>
        /// Reads a whole number in the current culture, then the invariant one. Out-of-range or
        /// unreadable text shows a warning naming the field and its limits, and returns false.
        /// </summary>
        private static bool TryParseDialogInteger(TextBox box, string label, int minimum, int maximum, out int value)
        {
            // A null Text becomes an empty string. Trimming lets surrounding spaces through, and
            // an empty result fails both parses below.
            string text = (box.Text ?? string.Empty).Trim();
            // The current culture is tried first and the invariant culture second.
            // NumberStyles.Integer allows a sign and surrounding white space but no group
            // separators, so "1.024" fails in both cultures. If the first parse succeeds but the
            // value is out of range, the second parse is skipped and the range check still fails.
            // For example, "-5" with a minimum of 0 reaches the warning.
            if ((int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value)
                 || int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                && value >= minimum && value <= maximum)
            {
                // On success, value holds a number already inside [minimum, maximum], so callers
                // need no further range check.
                return true;
            }

            // The label goes through Loc.T and the whole message through Loc.F, so the field name
            // and its limits are shown in the user's language. The window title is passed as a
            // fixed string.
            System.Windows.MessageBox.Show(
                Loc.F("{0}: inserisci un numero intero tra {1} e {2}.", Loc.T(label), minimum, maximum),
                "G-code avanzato",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Focus moves back to the faulty box, so the user can correct it right away. Returning
            // false lets the save handler stop while the dialog stays open.
            box.Focus();
            return false;
        }

        // Cleared when buffered streaming or interrupted-job recovery is chosen in the G-code settings.
        private bool _rxJobAccessOpenBySettings;

        /// <summary>
        /// Opens the editor of the four custom G-code blocks (job start, layer start, layer end,
        /// job end); its cards and handlers live in CustomGCodeDialogContext. A window sender owns
        /// the dialog, else the main window does.
        /// </summary>
        private void OpenCustomGCodeSettings_Click(object sender, RoutedEventArgs e)
        {
            // The context object carries the dialog, its brushes and the four editor boxes, and
            // its methods serve as the button handlers wired below.
            var context = new CustomGCodeDialogContext { owner = this };
            // Each brush comes from the theme resource named in the first argument. If that
            // resource is missing, the fixed color given here is used instead.
            context.border = context.FindBrush("AppBorderBrush", new SolidColorBrush(Color.FromRgb(68, 77, 90)));
            context.panel = context.FindBrush("SecondaryPanelBackgroundBrush", new SolidColorBrush(Color.FromRgb(34, 40, 48)));
            context.foreground = context.FindBrush("PrimaryTextBrush", Brushes.WhiteSmoke);
            context.subtle = context.FindBrush("MutedTextBrush", new SolidColorBrush(Color.FromRgb(190, 199, 211)));
            // The owner is the sender when the sender is a Window; the advanced dialog passes
            // itself this way. Otherwise the main window owns the editor, so it centers on
            // whichever window opened it.
            context.dialog = new Window
            {
                Title = Loc.T("G-code personalizzato"),
                Owner = sender as Window ?? this,
                Width = 680,
                Height = 720,
                MinWidth = 560,
                MinHeight = 480,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = context.FindBrush("WindowBackgroundBrush", new SolidColorBrush(Color.FromRgb(22, 26, 32))),
                Foreground = context.foreground
            };
            // All sections and the button row are stacked in this panel, which becomes the content
            // of a scroll viewer.
            context.root = new StackPanel { Margin = new Thickness(16) };
            // Each section is seeded with the stored text for its block. The returned box is kept
            // on the context, the same object whose methods handle the buttons.
            context.startBox = context.AddGCodeSection("Inizio job", "Righe inviate prima del lavoro.", _uiPreferences.CustomStartGCode);
            context.layerStartBox = context.AddGCodeSection("Inizio livello", "Righe inviate all'inizio di ogni livello.", _uiPreferences.CustomLayerStartGCode);
            context.layerEndBox = context.AddGCodeSection("Fine livello", "Righe inviate alla fine di ogni livello.", _uiPreferences.CustomLayerEndGCode);
            context.endBox = context.AddGCodeSection("Fine job", "Righe inviate dopo il lavoro.", _uiPreferences.CustomEndGCode);

            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // Pairing each label with its handler lets one loop build all three buttons. The array
            // order sets the order on screen from left to right: clear, close, save.
            foreach (var (text, handler) in new (string, RoutedEventHandler)[]
                     {
                         ("Svuota", context.ClearButton_Click),
                         ("Chiudi", context.CloseButton_Click),
                         ("Salva", context.SaveButton_Click)
                     })
            {
                // The 8-pixel left margin spaces the buttons apart inside the right-aligned row.
                // Labels go through Loc.T, and the style is looked up through the context.
                var button = new Button { Content = Loc.T(text), MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), Style = context.FindStyle("ActionButtonStyle") };
                button.Click += handler;
                buttons.Children.Add(button);
            }

            // The button row is added after the sections, so it scrolls with the content instead
            // of staying fixed at the bottom.
            context.root.Children.Add(buttons);
            context.dialog.Content = new ScrollViewer { Content = context.root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // ShowDialog blocks until the editor closes; its result is not read here.
            context.dialog.ShowDialog();
        }

        /// <summary>
        /// The owner defaults to the main window when none is given. The custom G-code button
        /// passes this dialog on, so that editor opens on top of it.
        /// </summary>
        private void OpenAdvancedGCodeSettingsDialog(Window owner = null)
        {
            // If the AdvancedCam feature is not available, the method returns before any window is
            // built.
            if (!EnsureFeatureAvailable(Mitania.Licensing.ProductFeature.AdvancedCam, "Generazione G-code avanzata"))
                return;

            // Every brush is looked up in the current theme resources and falls back to a fixed
            // color when the key is missing, so the dialog still renders without a theme.
            var appBackgroundBrush = TryFindResource("WindowBackgroundBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(22, 26, 32));
            Brush panelBrush = TryFindResource("SecondaryPanelBackgroundBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(34, 40, 48));
            Brush foregroundBrush = TryFindResource("PrimaryTextBrush") as Brush ?? Brushes.WhiteSmoke;
            // The muted text brush tries two resource keys in turn before using a fixed gray.
            Brush subtleTextBrush = TryFindResource("MutedTextBrush") as Brush
                ?? TryFindResource("SecondaryTextBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(190, 199, 211));
            Brush borderBrush = TryFindResource("AppBorderBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(68, 77, 90));
            Brush inputBackgroundBrush = TryFindResource("InputBackgroundBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(17, 19, 23));
            Brush inputForegroundBrush = TryFindResource("InputForegroundBrush") as Brush ?? Brushes.WhiteSmoke;
            Brush inputBorderBrush = TryFindResource("InputBorderBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(64, 72, 84));
            Brush buttonBackgroundBrush = TryFindResource("ActionButtonBackgroundBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(34, 38, 44));
            Brush buttonForegroundBrush = TryFindResource("ActionButtonForegroundBrush") as Brush ?? Brushes.White;
            Brush buttonBorderBrush = TryFindResource("ActionButtonBorderBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(58, 64, 72));
            Brush hoverBackgroundBrush = TryFindResource("MenuHoverBackgroundBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(39, 49, 66));
            Brush pressedBackgroundBrush = TryFindResource("MenuPressedBackgroundBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(50, 66, 91));
            // The disabled background is always this fixed color; no theme resource is consulted
            // for it.
            var disabledBackgroundBrush = new SolidColorBrush(Color.FromRgb(31, 36, 43));
            Brush disabledForegroundBrush = TryFindResource("DisabledTextBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(150, 160, 174));
            Brush warningBrush = TryFindResource("WarningPanelTextBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(255, 193, 7));

            // The window is resizable, with a minimum size that keeps the 250-pixel label column
            // and its editors usable.
            var dialog = new Window
            {
                Title = Loc.T("Generazione G-code avanzata"),
                Owner = owner ?? this,
                Width = 760,
                Height = 720,
                MinWidth = 680,
                MinHeight = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResize,
                Background = appBackgroundBrush,
                Foreground = foregroundBrush
            };

            // The state object keeps every brush, so the local factory functions near the end of
            // the method can style each control the same way.
            var state = new ProfessionalGCodeSettingsDialogState
            {
                owner = this,
                dialog = dialog,
                inputBackground = inputBackgroundBrush,
                inputForeground = inputForegroundBrush,
                inputBorder = inputBorderBrush,
                hoverBackground = hoverBackgroundBrush,
                pressedBackground = pressedBackgroundBrush,
                disabledBackground = disabledBackgroundBrush,
                disabledForeground = disabledForegroundBrush,
                foreground = foregroundBrush,
                buttonBackground = buttonBackgroundBrush,
                buttonForeground = buttonForegroundBrush,
                buttonBorder = buttonBorderBrush,
                subtle = subtleTextBrush,
                panel = panelBrush,
                border = borderBrush
            };

            // Items carry their int value as the tag, so the save handler reads the tag and not
            // the display text.
            var decimalsCombo = CreateGuidedCombo();
            for (int decimals = 2; decimals <= 5; decimals++)
            {
                decimalsCombo.Items.Add(CreateComboItem(decimals + " decimali", decimals));
            }
            // Items start at 2, so the index is the stored value minus 2. A stored 4 selects index
            // 2. A stored 7 is clamped to 5 and selects index 3.
            decimalsCombo.SelectedIndex = Math.Clamp(_uiPreferences.GCodeCoordinateDecimals, 2, 5) - 2;

            // Tolerances are shown in invariant format with up to four decimals, for example 0.015
            // becomes "0.015". In a culture that uses a comma as decimal mark, the current-culture
            // parse at save fails on the dot, because NumberStyles.Float allows no group
            // separator, and the invariant parse then reads it correctly.
            var cutToleranceBox = CreateDialogTextBox(_uiPreferences.GCodeCutSimplificationToleranceMm.ToString("0.####", CultureInfo.InvariantCulture));
            // The engraving tolerance is shown capped at 0.015, so a stored 0.03 appears as
            // "0.015". This matches the limit the save handler enforces.
            var engraveToleranceBox = CreateDialogTextBox(Math.Min(_uiPreferences.GCodeEngraveSimplificationToleranceMm, 0.015).ToString("0.####", CultureInfo.InvariantCulture));
            var duplicateToleranceBox = CreateDialogTextBox(_uiPreferences.GCodeDuplicatePointToleranceMm.ToString("0.####", CultureInfo.InvariantCulture));

            var adaptiveHighSpeedCheck = CreateDialogCheckBox(
                "Ottimizza automaticamente i micro-segmenti alle alte velocità",
                _uiPreferences.GCodeAdaptiveHighSpeedOptimization);

            // Each settings block uses the same two-column grid: a fixed 250-pixel label column
            // and an editor column that takes the remaining width.
            var cutToleranceControl = new Grid();
            cutToleranceControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            cutToleranceControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Row indexes passed to AddDialogRow place each label and editor on its own grid row,
            // in the order listed.
            AddDialogRow(cutToleranceControl, 0, "Precisione coordinate", decimalsCombo);
            AddDialogRow(cutToleranceControl, 1, "Semplificazione taglio (mm)", cutToleranceBox);
            AddDialogRow(cutToleranceControl, 2, "Semplificazione incisione/fill (mm)", engraveToleranceBox);
            AddDialogRow(cutToleranceControl, 3, "Punti quasi duplicati (mm)", duplicateToleranceBox);
            // The three presets only change the decimals combo and the two simplification boxes;
            // their handlers are attached further down.
            var highPrecisionPreset = CreateDialogButton("Alta precisione");
            var balancedPreset = CreateDialogButton("Bilanciata / attuale");
            var lightFilePreset = CreateDialogButton("File più leggero");
            highPrecisionPreset.MinWidth = 145;
            balancedPreset.MinWidth = 160;
            lightFilePreset.MinWidth = 145;
            var cutPresetPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0)
            };
            cutPresetPanel.Children.Add(highPrecisionPreset);
            cutPresetPanel.Children.Add(balancedPreset);
            cutPresetPanel.Children.Add(lightFilePreset);

            var section1 = new StackPanel();
            section1.Children.Add(cutToleranceControl);
            section1.Children.Add(adaptiveHighSpeedCheck);
            // This fixed explanatory note sits between the high-speed checkbox and the preset
            // buttons.
            section1.Children.Add(new TextBlock
            {
                Text = Loc.T("L'incisione vettoriale mantiene sempre una precisione massima di 0,015 mm sulle curve, anche ad alte velocità. Oltre 5000 mm/min Vectorforge alleggerisce il flusso soprattutto con G2/G3, compressione dei tratti collineari e streaming bufferizzato, senza rendere più grossolana la geometria dell'incisione."),
                Foreground = subtleTextBrush,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            section1.Children.Add(cutPresetPanel);

            var arcModeCombo = CreateGuidedCombo();
            // Item order must match the index mapping in the switch below: Off is 0,
            // ExactGeometryOnly is 1, AdvancedRecognition is 2.
            arcModeCombo.Items.Add(CreateComboItem("Disattivata (sconsigliata ad alte velocità)", GCodeArcFitMode.Off));
            arcModeCombo.Items.Add(CreateComboItem("Cerchi geometrici nativi (consigliata)", GCodeArcFitMode.ExactGeometryOnly));
            arcModeCombo.Items.Add(CreateComboItem("Riconoscimento avanzato delle curve", GCodeArcFitMode.AdvancedRecognition));
            // Any stored mode other than the two listed shows as Off at index 0.
            arcModeCombo.SelectedIndex = _uiPreferences.GCodeArcFitMode switch
            {
                GCodeArcFitMode.ExactGeometryOnly => 1,
                GCodeArcFitMode.AdvancedRecognition => 2,
                _ => 0
            };
            var arcToleranceBox = CreateDialogTextBox(_uiPreferences.GCodeArcFitToleranceMm.ToString("0.####", CultureInfo.InvariantCulture));
            var arcMinimumRadiusBox = CreateDialogTextBox(_uiPreferences.GCodeArcMinimumRadiusMm.ToString("0.####", CultureInfo.InvariantCulture));
            // The sweep angle is shown with up to three decimals, in degrees.
            var arcMinimumSweepBox = CreateDialogTextBox(_uiPreferences.GCodeArcMinimumSweepDegrees.ToString("0.###", CultureInfo.InvariantCulture));
            var arcControl = new Grid();
            arcControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            arcControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddDialogRow(arcControl, 0, "Generazione archi G2/G3", arcModeCombo);
            AddDialogRow(arcControl, 1, "Tolleranza riconoscimento (mm)", arcToleranceBox);
            AddDialogRow(arcControl, 2, "Raggio minimo (mm)", arcMinimumRadiusBox);
            AddDialogRow(arcControl, 3, "Angolo minimo arco (gradi)", arcMinimumSweepBox);
            // The text is empty here. This block is handed to the state object in
            // UpdateAdvancedGCodeDialogState, which fills in the dependent text.
            var arcWarning = new TextBlock
            {
                Foreground = subtleTextBrush,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            var section2 = new StackPanel();
            section2.Children.Add(arcControl);
            section2.Children.Add(arcWarning);

            var streamingModeCombo = CreateGuidedCombo();
            streamingModeCombo.Items.Add(CreateComboItem("Compatibile: una riga alla volta (lavori lenti)", GrblStreamingMode.Compatible));
            streamingModeCombo.Items.Add(CreateComboItem("Buffer GRBL controllato (consigliato)", GrblStreamingMode.Buffered));
            // Only Buffered selects index 1; every other stored mode shows as Compatible.
            streamingModeCombo.SelectedIndex = _uiPreferences.GCodeStreamingMode == GrblStreamingMode.Buffered ? 1 : 0;

            var bufferSizeModeCombo = CreateGuidedCombo();
            bufferSizeModeCombo.Items.Add(CreateComboItem("Automatica da $I con fallback conservativo", GrblRxBufferSizeMode.Automatic));
            bufferSizeModeCombo.Items.Add(CreateComboItem("Manuale (esperto)", GrblRxBufferSizeMode.Manual));
            // Only Manual selects index 1; every other stored mode shows as Automatic.
            bufferSizeModeCombo.SelectedIndex = _uiPreferences.GCodeRxBufferSizeMode == GrblRxBufferSizeMode.Manual ? 1 : 0;
            // The byte and line counts are shown as invariant integers and validated on save by
            // TryParseDialogInteger.
            var manualBufferBytesBox = CreateDialogTextBox(_uiPreferences.GCodeManualRxBufferBytes.ToString(CultureInfo.InvariantCulture));
            var safetyMarginBytesBox = CreateDialogTextBox(_uiPreferences.GCodeRxSafetyMarginBytes.ToString(CultureInfo.InvariantCulture));
            var maximumInFlightLinesBox = CreateDialogTextBox(_uiPreferences.GCodeMaximumInFlightLines.ToString(CultureInfo.InvariantCulture));
            var detailedBufferLogCheck = CreateDialogCheckBox("Registra nel log ogni variazione del buffer", _uiPreferences.GCodeDetailedBufferLog);
            var streamingControl = new Grid();
            streamingControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            streamingControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddDialogRow(streamingControl, 0, "Modalità trasmissione", streamingModeCombo);
            AddDialogRow(streamingControl, 1, "Dimensione buffer RX", bufferSizeModeCombo);
            AddDialogRow(streamingControl, 2, "Buffer manuale (byte)", manualBufferBytesBox);
            AddDialogRow(streamingControl, 3, "Margine sicurezza (byte)", safetyMarginBytesBox);
            AddDialogRow(streamingControl, 4, "Massimo righe in volo", maximumInFlightLinesBox);
            // This block uses the warning brush, unlike the arc note, and is also filled by the
            // state object.
            var streamingWarning = new TextBlock
            {
                Foreground = warningBrush,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            var section3 = new StackPanel();
            section3.Children.Add(streamingControl);
            section3.Children.Add(detailedBufferLogCheck);
            section3.Children.Add(streamingWarning);

            var jobJournalCheck = CreateDialogCheckBox("Registra il diario tecnico durante ogni lavorazione", _uiPreferences.LaserJobJournalEnabled);
            var interruptedRecoveryCheck = CreateDialogCheckBox("Abilita la ripresa guidata dopo crash, blackout o disconnessione", _uiPreferences.LaserInterruptedRecoveryEnabled);
            // The interval is validated on save to the range 10 to 5,000 lines.
            var recoveryUpdateLinesBox = CreateDialogTextBox(_uiPreferences.LaserRecoveryJournalUpdateEveryLines.ToString(CultureInfo.InvariantCulture));
            var recoveryControl = new Grid();
            recoveryControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            recoveryControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddDialogRow(recoveryControl, 0, "Aggiorna diario ogni N righe", recoveryUpdateLinesBox);
            var openRecoveryFolderButton = CreateDialogButton("Apri cartella recuperi");
            openRecoveryFolderButton.HorizontalAlignment = HorizontalAlignment.Left;
            // The folder is opened through the state object, with this dialog as the sender.
            openRecoveryFolderButton.Click += (_, _) => OpenJobJournalFolder();
            var recoveryWarning = new TextBlock
            {
                Foreground = warningBrush,
                Margin = new Thickness(0, 8, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };
            var section4 = new StackPanel();
            section4.Children.Add(jobJournalCheck);
            section4.Children.Add(interruptedRecoveryCheck);
            section4.Children.Add(recoveryControl);
            section4.Children.Add(recoveryWarning);
            section4.Children.Add(openRecoveryFolderButton);

            var optimizeTravelCheck = CreateDialogCheckBox(
                "Ottimizza l'ordine per ridurre gli spostamenti a laser spento",
                _uiPreferences.GCodeOptimizeTravelOrder);

            var internalsFirstCheck = CreateDialogCheckBox(
                "Lavora i tagli interni prima dei contorni esterni",
                _uiPreferences.GCodeCutInternalsFirst);

            var travelStrategyCombo = CreateGuidedCombo();
            travelStrategyCombo.Items.Add(CreateComboItem("Automatica (comportamento attuale)", GCodeLaserTravelStrategy.Automatic));
            travelStrategyCombo.Items.Add(CreateComboItem("Spegnimento completo M5 tra i percorsi", GCodeLaserTravelStrategy.FullLaserOff));
            travelStrategyCombo.Items.Add(CreateComboItem("Mantieni M3/M4 e usa S0 quando possibile", GCodeLaserTravelStrategy.ContinuousS0));
            // As with arcs, the item order fixes the indexes. Any value outside the two listed
            // shows as Automatic.
            travelStrategyCombo.SelectedIndex = _uiPreferences.GCodeLaserTravelMode switch
            {
                GCodeLaserTravelStrategy.FullLaserOff => 1,
                GCodeLaserTravelStrategy.ContinuousS0 => 2,
                _ => 0
            };

            var multiPassCombo = CreateGuidedCombo();
            multiPassCombo.Items.Add(CreateComboItem("Automatica (comportamento attuale)", GCodeMultiPassStrategy.Automatic));
            multiPassCombo.Items.Add(CreateComboItem("Completa una passata del layer, poi ripeti", GCodeMultiPassStrategy.CompleteLayerPass));
            multiPassCombo.Items.Add(CreateComboItem("Completa tutti i passaggi dell'oggetto", GCodeMultiPassStrategy.CompleteObjectPasses));
            // Any value outside the two listed strategies shows as Automatic at index 0.
            multiPassCombo.SelectedIndex = _uiPreferences.GCodeMultiPassMode switch
            {
                GCodeMultiPassStrategy.CompleteLayerPass => 1,
                GCodeMultiPassStrategy.CompleteObjectPasses => 2,
                _ => 0
            };

            // The dwell is in milliseconds and is clamped to 0 to 60,000 on save.
            var dwellBox = CreateDialogTextBox(_uiPreferences.GCodePathStartDwellMilliseconds.ToString("0.###", CultureInfo.InvariantCulture));
            var orderControl = new Grid();
            orderControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            orderControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            AddDialogRow(orderControl, 0, "Laser tra i percorsi", travelStrategyCombo);
            AddDialogRow(orderControl, 1, "Strategia passaggi multipli", multiPassCombo);
            AddDialogRow(orderControl, 2, "Pausa dopo posizionamento (ms)", dwellBox);

            var orderWarning = new TextBlock
            {
                Foreground = warningBrush,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };

            var section5 = new StackPanel();
            section5.Children.Add(optimizeTravelCheck);
            section5.Children.Add(internalsFirstCheck);
            section5.Children.Add(orderControl);
            section5.Children.Add(orderWarning);

            var includeHeaderCheck = CreateDialogCheckBox(
                "Includi intestazione professionale",
                _uiPreferences.GCodeIncludeProfessionalHeader);

            var includeCommentsCheck = CreateDialogCheckBox(
                "Includi commenti dettagliati su layer, passaggi e parametri",
                _uiPreferences.GCodeIncludeDetailedComments);
            // The header option is enabled only while detailed comments are checked. This line
            // sets the starting state, and the two handlers keep it in step. Disabling the box
            // does not uncheck it, and its checked value is still saved.
            includeHeaderCheck.IsEnabled = includeCommentsCheck.IsChecked == true;
            includeCommentsCheck.Checked += (_, _) => includeHeaderCheck.IsEnabled = true;
            includeCommentsCheck.Unchecked += (_, _) => includeHeaderCheck.IsEnabled = false;

            var section6 = new StackPanel();
            section6.Children.Add(includeHeaderCheck);
            section6.Children.Add(includeCommentsCheck);
            section6.Children.Add(new TextBlock
            {
                Text = Loc.T("Disattivando i commenti il file diventa più piccolo, ma perde le informazioni leggibili. I comandi di movimento non cambiano."),
                Foreground = subtleTextBrush,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            // The summary starts empty and is passed to the state object for filling.
            var summaryText = new TextBlock
            {
                Foreground = subtleTextBrush,
                TextWrapping = TextWrapping.Wrap
            };
            // Only these selection and checkbox changes trigger a refresh; typing in a text box
            // does not. The combos had their SelectedIndex set before these handlers were
            // attached, so loading them fired no refresh.
            internalsFirstCheck.Checked += (_, _) => UpdateAdvancedGCodeDialogState();
            internalsFirstCheck.Unchecked += (_, _) => UpdateAdvancedGCodeDialogState();
            travelStrategyCombo.SelectionChanged += (_, _) => UpdateAdvancedGCodeDialogState();
            arcModeCombo.SelectionChanged += (_, _) => UpdateAdvancedGCodeDialogState();
            streamingModeCombo.SelectionChanged += (_, _) => UpdateAdvancedGCodeDialogState();
            bufferSizeModeCombo.SelectionChanged += (_, _) => UpdateAdvancedGCodeDialogState();
            jobJournalCheck.Checked += (_, _) => UpdateAdvancedGCodeDialogState();
            jobJournalCheck.Unchecked += (_, _) => UpdateAdvancedGCodeDialogState();
            interruptedRecoveryCheck.Checked += (_, _) => UpdateAdvancedGCodeDialogState();
            interruptedRecoveryCheck.Unchecked += (_, _) => UpdateAdvancedGCodeDialogState();
            // One call before the window opens, so the warnings and summary match the loaded
            // values. This call also first hands the control references to the state object.
            UpdateAdvancedGCodeDialogState();

            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T("Generazione G-code avanzata"),
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = foregroundBrush
            });
            stack.Children.Add(new TextBlock
            {
                Text = Loc.T("Queste impostazioni cambiano il file inviato alla macchina. I valori consigliati mantengono il planner GRBL alimentato e riducono i micro-segmenti senza alterare in modo visibile la geometria."),
                Foreground = subtleTextBrush,
                Margin = new Thickness(0, 6, 0, 14),
                TextWrapping = TextWrapping.Wrap
            });
            // Sections appear in this order, top to bottom, inside the scrolling stack.
            stack.Children.Add(CreateOptionSection("Precisione e pulizia percorsi", "Controlla quantità di punti, dimensione del file e fedeltà geometrica.", section1));
            stack.Children.Add(CreateOptionSection("Archi reali G2/G3", "Riduce le righe G1 delle curve riconosciute senza modificare le geometrie non sicure.", section2));
            stack.Children.Add(CreateOptionSection("Trasmissione G-code", "Il buffer controllato evita che GRBL resti senza movimenti già pianificati durante curve dense e lavori veloci.", section3));
            stack.Children.Add(CreateOptionSection("Diario e ripresa lavori", "Registra checkpoint fisicamente completati e, se abilitato, propone una ripresa manuale dopo un'interruzione.", section4));
            stack.Children.Add(CreateOptionSection("Ordine, laser e passaggi", "Regola il modo in cui il CAM ordina ed esegue i percorsi.", section5));
            stack.Children.Add(CreateOptionSection("Intestazione e commenti", "Riduci il file senza alterare i movimenti oppure conserva un G-code leggibile e diagnosticabile.", section6));
            stack.Children.Add(CreateOptionSection("Stato iniziale sicuro", "Riepilogo dei valori consigliati per stabilità e qualità del movimento.", summaryText));

            var restoreButton = CreateDialogButton("Ripristina valori consigliati");
            var customGCodeButton = CreateDialogButton("G-code personalizzato...");
            var cancelButton = CreateDialogButton("Annulla");
            var saveButton = CreateDialogButton("Salva");
            // Only the save button is drawn semi-bold.
            saveButton.FontWeight = FontWeights.SemiBold;

            // Index 2 selects 4 decimals, because the items start at 2. The refresh is called
            // directly, since text edits do not raise one.
            highPrecisionPreset.Click += (_, _) =>
            {
                decimalsCombo.SelectedIndex = 2;
                cutToleranceBox.Text = "0.005";
                engraveToleranceBox.Text = "0.005";
                UpdateAdvancedGCodeDialogState();
            };
            // Index 1 selects 3 decimals, with both tolerances at 0.015.
            balancedPreset.Click += (_, _) =>
            {
                decimalsCombo.SelectedIndex = 1;
                cutToleranceBox.Text = "0.015";
                engraveToleranceBox.Text = "0.015";
                UpdateAdvancedGCodeDialogState();
            };
            // Index 0 selects 2 decimals. The cut tolerance rises to 0.030, but engraving stays at
            // 0.015, the highest value save accepts.
            lightFilePreset.Click += (_, _) =>
            {
                decimalsCombo.SelectedIndex = 0;
                cutToleranceBox.Text = "0.030";
                engraveToleranceBox.Text = "0.015";
                UpdateAdvancedGCodeDialogState();
            };

            // Resets every control to the recommended values: 4 decimals, exact-geometry arcs,
            // buffered streaming with automatic buffer size, journal and recovery off. Nothing is
            // written to _uiPreferences until Save.
            restoreButton.Click += (_, _) =>
            {
                decimalsCombo.SelectedIndex = 2;
                cutToleranceBox.Text = "0.001";
                engraveToleranceBox.Text = "0.001";
                duplicateToleranceBox.Text = "0.0005";
                adaptiveHighSpeedCheck.IsChecked = true;
                arcModeCombo.SelectedIndex = 1;
                arcToleranceBox.Text = "0.005";
                arcMinimumRadiusBox.Text = "0.2";
                arcMinimumSweepBox.Text = "5";
                streamingModeCombo.SelectedIndex = 1;
                bufferSizeModeCombo.SelectedIndex = 0;
                manualBufferBytesBox.Text = "127";
                safetyMarginBytesBox.Text = "8";
                maximumInFlightLinesBox.Text = "16";
                detailedBufferLogCheck.IsChecked = false;
                jobJournalCheck.IsChecked = false;
                interruptedRecoveryCheck.IsChecked = false;
                recoveryUpdateLinesBox.Text = "50";
                travelStrategyCombo.SelectedIndex = 0;
                multiPassCombo.SelectedIndex = 0;
                optimizeTravelCheck.IsChecked = false;
                internalsFirstCheck.IsChecked = false;
                dwellBox.Text = "0";
                includeHeaderCheck.IsChecked = true;
                includeCommentsCheck.IsChecked = true;
                UpdateAdvancedGCodeDialogState();
            };

            // Cancel leaves _uiPreferences untouched, because values are only written in the save
            // handler.
            cancelButton.Click += (_, _) =>
            {
                dialog.DialogResult = false;
                dialog.Close();
            };

            // Every field is checked in turn before any preference is written. The first failure
            // shows a message and returns with the dialog still open, so a rejected save changes
            // nothing.
            saveButton.Click += (_, _) =>
            {
                // As with the integers, the current culture is tried first and then the invariant
                // culture. "0.005" therefore parses even where the decimal mark is a comma.
                if (!double.TryParse(cutToleranceBox.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double cutTolerance)
                    && !double.TryParse(cutToleranceBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out cutTolerance))
                {
                    System.Windows.MessageBox.Show("Inserisci una tolleranza di taglio valida.", "G-code avanzato", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!double.TryParse(engraveToleranceBox.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double engraveTolerance)
                    && !double.TryParse(engraveToleranceBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out engraveTolerance))
                {
                    System.Windows.MessageBox.Show("Inserisci una tolleranza di incisione valida.", "G-code avanzato", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Engraving values above 0.015 are refused rather than clamped. For example, 0.02
                // stops the save. Negative values pass here and are raised to 0.0001 further down.
                if (engraveTolerance > 0.015)
                {
                    System.Windows.MessageBox.Show("Per preservare il vettoriale di incisione, il massimo consentito è 0,015 mm. Valori superiori sono stati bloccati.", "G-code avanzato", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!double.TryParse(duplicateToleranceBox.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double duplicateTolerance)
                    && !double.TryParse(duplicateToleranceBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out duplicateTolerance))
                {
                    System.Windows.MessageBox.Show("Inserisci una tolleranza punti quasi duplicati valida.", "G-code avanzato", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!double.TryParse(arcToleranceBox.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double arcTolerance)
                    && !double.TryParse(arcToleranceBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out arcTolerance))
                {
                    System.Windows.MessageBox.Show("Inserisci una tolleranza riconoscimento archi valida.", "G-code avanzato", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!double.TryParse(arcMinimumRadiusBox.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double arcMinimumRadius)
                    && !double.TryParse(arcMinimumRadiusBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out arcMinimumRadius))
                {
                    System.Windows.MessageBox.Show("Inserisci un raggio minimo archi valido.", "G-code avanzato", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!double.TryParse(arcMinimumSweepBox.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double arcMinimumSweep)
                    && !double.TryParse(arcMinimumSweepBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out arcMinimumSweep))
                {
                    System.Windows.MessageBox.Show("Inserisci un angolo minimo arco valido.", "G-code avanzato", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The integer fields are checked after the decimal tolerances, so an error in an
                // earlier field is reported first. Limits: manual buffer 48 to 1,048,576 bytes,
                // safety margin 0 to 524,288, lines in flight 1 to 64, journal interval 10 to
                // 5,000.
                if (!TryParseDialogInteger(manualBufferBytesBox, "Buffer manuale RX", 48, 1_048_576, out int manualBufferBytes))
                    return;
                if (!TryParseDialogInteger(safetyMarginBytesBox, "Margine sicurezza RX", 0, 524_288, out int safetyMarginBytes))
                    return;
                if (!TryParseDialogInteger(maximumInFlightLinesBox, "Massimo righe in volo", MinimumSafeLinesInFlight, 64, out int maximumInFlightLines))
                    return;
                if (!TryParseDialogInteger(recoveryUpdateLinesBox, "Aggiornamento diario ripresa", 10, 5_000, out int recoveryUpdateEveryLines))
                    return;
                // The dwell is parsed last; it is the only field checked after the integers.
                if (!double.TryParse(dwellBox.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double dwell)
                    && !double.TryParse(dwellBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out dwell))
                {
                    System.Windows.MessageBox.Show("Inserisci una pausa di avvio percorso valida in millisecondi.", "G-code avanzato", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The range clamps apply only to values that already parsed. A cut tolerance of 0
                // becomes 0.0001 here and is then raised to 0.001 when stored below.
                cutTolerance = Math.Clamp(cutTolerance, 0.0001, 1.0);
                // Min then Clamp keeps engraving inside 0.0001 to 0.015. An entry of -1 becomes
                // 0.0001.
                engraveTolerance = Math.Clamp(Math.Min(engraveTolerance, 0.015), 0.0001, 0.015);
                // Zero is allowed for near-duplicate points; the lower bound here is 0, not
                // 0.0001.
                duplicateTolerance = Math.Clamp(duplicateTolerance, 0.0, 1.0);
                arcTolerance = Math.Clamp(arcTolerance, 0.0001, 1.0);
                // The radius is limited to 0.001 to 100,000 mm, and the sweep, below, to 0.1 to
                // 180 degrees.
                arcMinimumRadius = Math.Clamp(arcMinimumRadius, 0.001, 100000);
                arcMinimumSweep = Math.Clamp(arcMinimumSweep, 0.1, 180.0);
                // These integers already passed TryParseDialogInteger with the same bounds, so
                // this clamp does not change them.
                manualBufferBytes = Math.Clamp(manualBufferBytes, 48, 1_048_576);
                // The margin must leave at least 4 bytes of the manual buffer, whatever the buffer
                // mode. With a 127-byte buffer, a margin of 200 becomes 123; with 48 bytes, a
                // margin of 50 becomes 44.
                safetyMarginBytes = Math.Clamp(safetyMarginBytes, 0, Math.Max(0, manualBufferBytes - 4));
                maximumInFlightLines = Math.Clamp(maximumInFlightLines, MinimumSafeLinesInFlight, 64);
                recoveryUpdateEveryLines = Math.Clamp(recoveryUpdateEveryLines, 10, 5_000);
                // The dwell is limited to 0 to 60,000 ms, so a negative entry becomes 0.
                dwell = Math.Clamp(dwell, 0, 60_000);
                // The decimals come from the selected item's tag. With no selection, 3 is used.
                int selectedDecimals = decimalsCombo.SelectedItem is ComboBoxItem decimalsItem
                    && decimalsItem.Tag is int taggedDecimals
                    ? taggedDecimals
                    : 3;

                _uiPreferences.GCodeCoordinateDecimals = Math.Clamp(selectedDecimals, 2, 5);
                // The stored cut tolerance has a floor of 0.001, higher than the 0.0001 used
                // above. An entry of 0.0005 is saved as 0.001.
                _uiPreferences.GCodeCutSimplificationToleranceMm = Math.Clamp(cutTolerance, 0.001, 1.0);
                _uiPreferences.GCodeEngraveSimplificationToleranceMm = engraveTolerance;
                _uiPreferences.GCodeDuplicatePointToleranceMm = duplicateTolerance;
                _uiPreferences.GCodeAdaptiveHighSpeedOptimization = adaptiveHighSpeedCheck.IsChecked == true;
                // With no selection, ExactGeometryOnly is used. This differs from opening the
                // dialog, where an unknown stored mode is shown as Off.
                GCodeArcFitMode selectedArcMode = arcModeCombo.SelectedItem is ComboBoxItem arcItem
                    && arcItem.Tag is GCodeArcFitMode taggedArcMode
                    ? taggedArcMode
                    : GCodeArcFitMode.ExactGeometryOnly;
                _uiPreferences.GCodeArcFitMode = selectedArcMode;
                _uiPreferences.GCodeArcFitToleranceMm = arcTolerance;
                _uiPreferences.GCodeArcMinimumRadiusMm = arcMinimumRadius;
                _uiPreferences.GCodeArcMinimumSweepDegrees = arcMinimumSweep;
                // With no selection, Compatible streaming is used, and the buffer mode below falls
                // back to Automatic.
                _uiPreferences.GCodeStreamingMode = streamingModeCombo.SelectedItem is ComboBoxItem streamingItem
                    && streamingItem.Tag is GrblStreamingMode taggedStreamingMode
                    ? taggedStreamingMode
                    : GrblStreamingMode.Compatible;
                _uiPreferences.GCodeRxBufferSizeMode = bufferSizeModeCombo.SelectedItem is ComboBoxItem bufferItem
                    && bufferItem.Tag is GrblRxBufferSizeMode taggedBufferMode
                    ? taggedBufferMode
                    : GrblRxBufferSizeMode.Automatic;
                _uiPreferences.GCodeManualRxBufferBytes = manualBufferBytes;
                _uiPreferences.GCodeRxSafetyMarginBytes = safetyMarginBytes;
                _uiPreferences.GCodeMaximumInFlightLines = maximumInFlightLines;
                _uiPreferences.GCodeDetailedBufferLog = detailedBufferLogCheck.IsChecked == true;
                _uiPreferences.LaserJobJournalEnabled = jobJournalCheck.IsChecked == true;
                _uiPreferences.LaserInterruptedRecoveryEnabled = interruptedRecoveryCheck.IsChecked == true;
                _uiPreferences.LaserRecoveryJournalUpdateEveryLines = recoveryUpdateEveryLines;
                // This test runs after both preferences are written, so it sees the new streaming
                // mode and recovery setting. The flag is only cleared here, never set.
                if (_uiPreferences.GCodeStreamingMode == GrblStreamingMode.Buffered
                    || _uiPreferences.LaserInterruptedRecoveryEnabled)
                {
                    _rxJobAccessOpenBySettings = false;
                }

                // With no selection, the travel strategy falls back to Automatic.
                GCodeLaserTravelStrategy selectedTravelMode = travelStrategyCombo.SelectedItem is ComboBoxItem travelItem
                    && travelItem.Tag is GCodeLaserTravelStrategy taggedTravelMode
                    ? taggedTravelMode
                    : GCodeLaserTravelStrategy.Automatic;
                _uiPreferences.GCodeOptimizeTravelOrder = optimizeTravelCheck.IsChecked == true;
                _uiPreferences.GCodeCutInternalsFirst = internalsFirstCheck.IsChecked == true;
                _uiPreferences.GCodeLaserTravelMode = selectedTravelMode;

                // With no selection, the multi-pass strategy falls back to Automatic.
                GCodeMultiPassStrategy selectedMultiPassMode = multiPassCombo.SelectedItem is ComboBoxItem multiPassItem
                    && multiPassItem.Tag is GCodeMultiPassStrategy taggedMultiPassMode
                    ? taggedMultiPassMode
                    : GCodeMultiPassStrategy.Automatic;
                _uiPreferences.GCodeMultiPassMode = selectedMultiPassMode;
                _uiPreferences.GCodePathStartDwellMilliseconds = dwell;

                // The header setting is saved from its checked state even when the box is disabled
                // because comments are off.
                _uiPreferences.GCodeIncludeProfessionalHeader = includeHeaderCheck.IsChecked == true;
                _uiPreferences.GCodeIncludeDetailedComments = includeCommentsCheck.IsChecked == true;

                // Preferences have already been written above, and the result of ShowDialog is not
                // read by this method.
                dialog.DialogResult = true;
                dialog.Close();
            };

            // The dialog is passed as the sender, so OpenCustomGCodeSettings_Click makes it the
            // owner of the custom block editor.
            customGCodeButton.Click += (_, _) => OpenCustomGCodeSettings_Click(dialog, new RoutedEventArgs());

            var buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(16, 8, 8, 8)
            };
            buttonPanel.Children.Add(restoreButton);
            buttonPanel.Children.Add(customGCodeButton);
            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(saveButton);

            // The first row takes all the spare height for the scrolling settings. The auto-sized
            // second row keeps the buttons visible while the content scrolls.
            var dialogGrid = new Grid();
            dialogGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            dialogGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = stack
            };
            dialogGrid.Children.Add(scrollViewer);

            // The buttons go in row 1; the scroll viewer is in row 0 by default.
            Grid.SetRow(buttonPanel, 1);
            dialogGrid.Children.Add(buttonPanel);
            dialog.Content = dialogGrid;
            // ShowDialog blocks until Save or Cancel closes the window. The local functions below
            // are already called by the code above it.
            dialog.ShowDialog();

            // The dialog's controls and helpers live in its state object, which carries the theme
            // brushes; these local names hand on to it.
            ComboBox CreateGuidedCombo() => state.CreateComboBox();
            ComboBoxItem CreateComboItem(string text, object tag) => state.CreateComboItem(text, tag);
            TextBox CreateDialogTextBox(string text) => state.CreateTextBox(text);
            CheckBox CreateDialogCheckBox(string text, bool value) => state.CreateCheckBox(text, value);
            Button CreateDialogButton(string text) => state.CreateButton(text);
            void AddDialogRow(Grid grid, int row, string label, UIElement editor) => state.AddRow(grid, row, label, editor);
            Border CreateOptionSection(string title, string description, UIElement content) => state.CreateSection(title, description, content);
            // The state object receives this dialog as the sender when it opens the recovery
            // folder.
            void OpenJobJournalFolder() => state.OpenRecoveryFolder(dialog, new RoutedEventArgs());

            // Each call assigns the current control references to the state object again and then
            // asks it to update dependent controls. The first call, at setup, is what makes these
            // references available to it. The preset and restore buttons call this after changing
            // text, because text edits alone do not trigger it.
            void UpdateAdvancedGCodeDialogState()
            {
                state.internalsFirstCheck = internalsFirstCheck;
                state.travelStrategyCombo = travelStrategyCombo;
                state.arcModeCombo = arcModeCombo;
                state.streamingModeCombo = streamingModeCombo;
                state.bufferSizeModeCombo = bufferSizeModeCombo;
                state.arcToleranceBox = arcToleranceBox;
                state.arcMinimumRadiusBox = arcMinimumRadiusBox;
                state.arcMinimumSweepBox = arcMinimumSweepBox;
                state.arcWarning = arcWarning;
                state.orderWarning = orderWarning;
                state.manualBufferBytesBox = manualBufferBytesBox;
                state.safetyMarginBytesBox = safetyMarginBytesBox;
                state.maximumInFlightLinesBox = maximumInFlightLinesBox;
                state.detailedBufferLogCheck = detailedBufferLogCheck;
                state.streamingWarning = streamingWarning;
                state.jobJournalCheck = jobJournalCheck;
                state.interruptedRecoveryCheck = interruptedRecoveryCheck;
                state.recoveryUpdateLinesBox = recoveryUpdateLinesBox;
                state.recoveryWarning = recoveryWarning;
                state.summaryText = summaryText;
                state.UpdateDependentControls();
            }
        }
    }
}
