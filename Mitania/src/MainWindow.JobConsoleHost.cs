/*
 * Builds a modal support dialog in code and runs the embedded GRBL console of the main window. The
 * dialog takes theme brushes from resources, falls back to fixed colors, and returns true only
 * when OK is pressed. For the console, the preset combo box and the quick-command buttons only
 * fill the input box. The Send button or Enter then calls SendEmbeddedConsoleInputAsync, which
 * holds _embeddedConsoleCommandGate, checks the preconditions and sends the text either as a
 * realtime byte or as a line. A line command takes a connection lease, verifies the controller and
 * polls for a terminal reply before it classifies the result.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Mitania.Licensing;
using Mitania.Localization;
using WpfBrushes = System.Windows.Media.Brushes;

namespace Mitania;

public partial class MainWindow
{
    /// <summary>
    /// Builds the whole window tree by hand and shows it modally. The result is true only when OK
    /// set DialogResult to true; Cancel, Esc and the close box all give false.
    /// </summary>
    private bool ShowDonationSupportDialog()
    {
        // Each brush comes from the theme resources when the key resolves to a Brush, otherwise
        // from the fixed fallback color, so the dialog still renders without the theme
        // dictionaries.
        Brush dialogBackground = DonationDialogBrush("PanelBackgroundBrush", Color.FromRgb(28, 32, 38));
        Brush dialogPanel = DonationDialogBrush("SecondaryPanelBackgroundBrush", Color.FromRgb(41, 47, 55));
        Brush dialogBorder = DonationDialogBrush("AppBorderBrush", Color.FromRgb(68, 80, 98));
        Brush dialogText = DonationDialogBrush("PrimaryTextBrush", Color.FromRgb(212, 220, 231));
        Brush dialogMuted = DonationDialogBrush("MutedTextBrush", Color.FromRgb(169, 179, 193));
        Brush buttonBackground = DonationDialogBrush("ActionButtonBackgroundBrush", Color.FromRgb(34, 38, 44));
        Brush buttonBorder = DonationDialogBrush("ActionButtonBorderBrush", Color.FromRgb(58, 64, 72));
        // May be null; in that case CreateDonationDialogButton leaves the default button style in
        // place.
        Style? buttonStyle = TryFindResource("FlatActionButtonStyle") as Style;

        // CenterOwner needs Owner set to work. SizeToContent follows the text, held between
        // MinWidth 540 and MaxWidth 620.
        var dialog = new Window
        {
            Title = Loc.T("Sostieni Vectorforge"),
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = dialogBackground,
            Foreground = dialogText,
            MinWidth = 540,
            MaxWidth = 620
        };

        // Row 0 holds the bordered message panel and row 1 holds the button strip; both rows size
        // to their content.
        var layout = new Grid
        {
            Margin = new Thickness(18),
            MaxWidth = 560
        };
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var panel = new Border
        {
            Background = dialogPanel,
            BorderBrush = dialogBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18)
        };

        // The Auto column keeps the badge at its own width. The star column gives the remaining
        // width to the text, so the text wraps there and not beside the badge.
        var contentGrid = new Grid();
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // A 34x34 border with corner radius 17 (half the side) draws a circle around the letter.
        var infoBadge = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(17),
            Background = new SolidColorBrush(Color.FromRgb(49, 130, 206)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 3, 16, 0),
            Child = new TextBlock
            {
                Text = Loc.T("i"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = WpfBrushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            }
        };
        Grid.SetColumn(infoBadge, 0);
        contentGrid.Children.Add(infoBadge);

        // Filled with inline runs below; wrapping is bounded by the grid's 560 MaxWidth less the
        // badge column.
        var textBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 19,
            Foreground = dialogText
        };
        // The message runs are added with their text as given; only the title, the badge letter
        // and the button captions pass through Loc.T.
        AddDonationRun(textBlock, "Sostieni Vectorforge", strong: true, fontSize: 16);
        // Two line breaks leave one blank line between paragraphs; a single break, as further
        // down, just starts a new line.
        AddDonationBreak(textBlock, 2);
        AddDonationRun(textBlock, "Vectorforge è ");
        AddDonationRun(textBlock, "gratuito", strong: true);
        AddDonationRun(textBlock, " perché voglio che ");
        AddDonationRun(textBlock, "chi crea, sperimenta e lavora con il laser", strong: true);
        AddDonationRun(textBlock, " possa usarlo senza barriere.");
        AddDonationBreak(textBlock, 2);
        AddDonationRun(textBlock, "Se il programma ti è utile e vuoi aiutarmi a farlo crescere, puoi lasciare una ");
        AddDonationRun(textBlock, "donazione libera", strong: true);
        AddDonationRun(textBlock, ".");
        AddDonationBreak(textBlock);
        AddDonationRun(textBlock, "La donazione ");
        AddDonationRun(textBlock, "non è obbligatoria", strong: true);
        AddDonationRun(textBlock, " e ");
        AddDonationRun(textBlock, "non cambia la tua licenza", strong: true);
        AddDonationRun(textBlock, ": è solo un modo gentile per supportare il progetto.");
        AddDonationBreak(textBlock, 2);
        AddDonationRun(textBlock, "Grazie davvero per il tuo aiuto.");
        Grid.SetColumn(textBlock, 1);
        contentGrid.Children.Add(textBlock);

        panel.Child = contentGrid;
        layout.Children.Add(panel);

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // Puts the buttons in the second grid row, under the panel.
        Grid.SetRow(buttons, 1);

        // IsDefault lets Enter trigger this button, just as IsCancel below lets Esc trigger
        // Cancel.
        Button donateButton = CreateDonationDialogButton("OK", buttonStyle, buttonBackground, buttonBorder, dialogText);
        donateButton.IsDefault = true;
        donateButton.Click += (_, _) =>
        {
            // Setting DialogResult on a window shown with ShowDialog closes it, and the value
            // becomes ShowDialog's return value.
            dialog.DialogResult = true;
        };

        Button cancelButton = CreateDonationDialogButton("Annulla", buttonStyle, buttonBackground, buttonBorder, dialogMuted);
        cancelButton.IsCancel = true;
        // Left margin of 8 separates Cancel from OK, since the strip has no spacing of its own.
        cancelButton.Margin = new Thickness(8, 0, 0, 0);
        cancelButton.Click += (_, _) =>
        {
            dialog.DialogResult = false;
        };

        buttons.Children.Add(donateButton);
        buttons.Children.Add(cancelButton);
        layout.Children.Add(buttons);

        dialog.Content = layout;
        // Blocks until the window closes; comparing the nullable result with true maps a null
        // result to false.
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Makes one dialog button with a localized caption. The brushes are set as local values, and
    /// in WPF local values take precedence over the style's setters, so the given colors still
    /// apply when the style is attached.
    /// </summary>
    private Button CreateDonationDialogButton(
        string text,
        Style? sourceStyle,
        Brush background,
        Brush border,
        Brush foreground)
    {
        var button = new Button
        {
            Content = Loc.T(text),
            MinWidth = 84,
            Padding = new Thickness(14, 5, 14, 5),
            Background = background,
            BorderBrush = border,
            Foreground = foreground
        };

        if (sourceStyle != null)
        {
            button.Style = sourceStyle;
        }

        return button;
    }

    /// <summary>
    /// TryFindResource searches the element tree and the application resources and returns null
    /// when the key is missing. The "as Brush" cast also turns a non-brush resource into null, and
    /// a new SolidColorBrush is then made on each call.
    /// </summary>
    private Brush DonationDialogBrush(string resourceKey, Color fallback)
    {
        return TryFindResource(resourceKey) as Brush ?? new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Wraps the run in Bold when strong is set. The font size is set on the outer inline (the Bold
    /// or the Run itself), and the inner run inherits it; for example, strong with 16 gives a Bold
    /// of size 16 around a plain Run.
    /// </summary>
    private static void AddDonationRun(
        TextBlock target,
        string text,
        bool strong = false,
        double? fontSize = null)
    {
        var run = new Run(text);
        Inline inline = strong ? new Bold(run) : run;
        if (fontSize.HasValue)
        {
            inline.FontSize = fontSize.Value;
        }

        target.Inlines.Add(inline);
    }

    /// <summary>
    /// Adds count LineBreak inlines; a count of zero or less adds nothing.
    /// </summary>
    private static void AddDonationBreak(TextBlock target, int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            target.Inlines.Add(new LineBreak());
        }
    }

    /// <summary>
    /// Fills the preset list once. The flag is set only after the combo box is known to exist, so
    /// an early call before the control exists returns and can run again later. Item 0 is a
    /// placeholder with an empty command, which the selection handler ignores.
    /// </summary>
    private void InitializeEmbeddedConsoleCommandBar()
    {
        if (_embeddedConsoleCommandBarInitialized || MainJobConsolePresetComboBox == null)
        {
            return;
        }

        _embeddedConsoleCommandBarInitialized = true;
        // Clears first, so whatever items the markup declared are replaced by this list.
        MainJobConsolePresetComboBox.Items.Clear();
        MainJobConsolePresetComboBox.Items.Add(new EmbeddedConsolePreset("Comandi GRBL...", string.Empty));
        AddEmbeddedConsolePreset("Stato immediato  ?", "?");
        AddEmbeddedConsolePreset("Pausa feed hold  !", "!");
        AddEmbeddedConsolePreset("Riprendi ciclo  ~", "~");
        // Tokens such as CTRL_X and 0x85 are put into the input as typed; whether they go out as a
        // single realtime byte is decided at send time by TryGetEmbeddedConsoleRealtimeByte.
        AddEmbeddedConsolePreset("Reset soft  Ctrl+X", "CTRL_X");
        AddEmbeddedConsolePreset("Sblocca allarme  $X", "$X");
        AddEmbeddedConsolePreset("Home macchina  $H", "$H");
        AddEmbeddedConsolePreset("Sleep controller  $SLP", "$SLP");
        AddEmbeddedConsolePreset("Mostra impostazioni  $$", "$$");
        AddEmbeddedConsolePreset("Mostra parametri #  $#", "$#");
        AddEmbeddedConsolePreset("Mostra stato parser  $G", "$G");
        AddEmbeddedConsolePreset("Info firmware  $I", "$I");
        AddEmbeddedConsolePreset("Blocchi startup  $N", "$N");
        AddEmbeddedConsolePreset("Check mode toggle  $C", "$C");
        AddEmbeddedConsolePreset("Reset impostazioni  $RST=$", "$RST=$");
        AddEmbeddedConsolePreset("Reset coordinate  $RST=#", "$RST=#");
        AddEmbeddedConsolePreset("Reset tutto EEPROM  $RST=*", "$RST=*");
        // Setting presets end in "=", and the caret is placed after it so the user types only the
        // value, e.g. "$110=" then "5000".
        AddEmbeddedConsolePreset("$0 step pulse", "$0=");
        AddEmbeddedConsolePreset("$1 step idle delay", "$1=");
        AddEmbeddedConsolePreset("$2 step port invert", "$2=");
        AddEmbeddedConsolePreset("$3 dir port invert", "$3=");
        AddEmbeddedConsolePreset("$4 step enable invert", "$4=");
        AddEmbeddedConsolePreset("$5 limit pins invert", "$5=");
        AddEmbeddedConsolePreset("$6 probe pin invert", "$6=");
        AddEmbeddedConsolePreset("$10 status report mask", "$10=");
        AddEmbeddedConsolePreset("$11 junction deviation", "$11=");
        AddEmbeddedConsolePreset("$12 arc tolerance", "$12=");
        AddEmbeddedConsolePreset("$13 report inches", "$13=");
        AddEmbeddedConsolePreset("$20 soft limits", "$20=");
        AddEmbeddedConsolePreset("$21 hard limits", "$21=");
        AddEmbeddedConsolePreset("$22 homing cycle", "$22=");
        AddEmbeddedConsolePreset("$23 homing direction invert", "$23=");
        AddEmbeddedConsolePreset("$24 homing feed", "$24=");
        AddEmbeddedConsolePreset("$25 homing seek", "$25=");
        AddEmbeddedConsolePreset("$26 debounce", "$26=");
        AddEmbeddedConsolePreset("$27 homing pull-off", "$27=");
        AddEmbeddedConsolePreset("$30 potenza max laser", "$30=");
        AddEmbeddedConsolePreset("$31 potenza min laser", "$31=");
        AddEmbeddedConsolePreset("$32 laser mode", "$32=");
        AddEmbeddedConsolePreset("$100 passi/mm X", "$100=");
        AddEmbeddedConsolePreset("$101 passi/mm Y", "$101=");
        AddEmbeddedConsolePreset("$102 passi/mm Z", "$102=");
        AddEmbeddedConsolePreset("$110 velocità max X", "$110=");
        AddEmbeddedConsolePreset("$111 velocità max Y", "$111=");
        AddEmbeddedConsolePreset("$112 velocità max Z", "$112=");
        AddEmbeddedConsolePreset("$120 accelerazione X", "$120=");
        AddEmbeddedConsolePreset("$121 accelerazione Y", "$121=");
        AddEmbeddedConsolePreset("$122 accelerazione Z", "$122=");
        AddEmbeddedConsolePreset("$130 corsa max X", "$130=");
        AddEmbeddedConsolePreset("$131 corsa max Y", "$131=");
        AddEmbeddedConsolePreset("$132 corsa max Z", "$132=");
        AddEmbeddedConsolePreset("Laser spento  M5", "M5");
        AddEmbeddedConsolePreset("Laser ON costante  M3 S0", "M3 S0");
        AddEmbeddedConsolePreset("Laser ON dinamico  M4 S0", "M4 S0");
        AddEmbeddedConsolePreset("Air assist M7", "M7");
        AddEmbeddedConsolePreset("Air assist M8", "M8");
        AddEmbeddedConsolePreset("Air assist OFF  M9", "M9");
        AddEmbeddedConsolePreset("Unità mm  G21", "G21");
        AddEmbeddedConsolePreset("Unità pollici  G20", "G20");
        AddEmbeddedConsolePreset("Coordinate assolute  G90", "G90");
        AddEmbeddedConsolePreset("Coordinate relative  G91", "G91");
        AddEmbeddedConsolePreset("Distanza arco incrementale  G91.1", "G91.1");
        AddEmbeddedConsolePreset("Distanza arco assoluta  G90.1", "G90.1");
        AddEmbeddedConsolePreset("Piano XY  G17", "G17");
        AddEmbeddedConsolePreset("Feed unità/min  G94", "G94");
        AddEmbeddedConsolePreset("Modalità laser ON  $32=1", "$32=1");
        AddEmbeddedConsolePreset("Modalità laser OFF  $32=0", "$32=0");
        AddEmbeddedConsolePreset("Jog X+10  $J=G91 X10 F1000", "$J=G91 X10 F1000");
        AddEmbeddedConsolePreset("Jog X-10  $J=G91 X-10 F1000", "$J=G91 X-10 F1000");
        AddEmbeddedConsolePreset("Jog Y+10  $J=G91 Y10 F1000", "$J=G91 Y10 F1000");
        AddEmbeddedConsolePreset("Jog Y-10  $J=G91 Y-10 F1000", "$J=G91 Y-10 F1000");
        AddEmbeddedConsolePreset("Jog cancella 0x85", "0x85");
        AddEmbeddedConsolePreset("Vai a X0 Y0  G0 X0 Y0", "G0 X0 Y0");
        AddEmbeddedConsolePreset("Sposta rapido  G0 X10 Y10", "G0 X10 Y10");
        AddEmbeddedConsolePreset("Linea lavoro  G1 X10 Y10 F1000", "G1 X10 Y10 F1000");
        AddEmbeddedConsolePreset("Arco orario  G2 X10 Y10 I5 J0", "G2 X10 Y10 I5 J0");
        AddEmbeddedConsolePreset("Arco antiorario  G3 X10 Y10 I5 J0", "G3 X10 Y10 I5 J0");
        AddEmbeddedConsolePreset("Pausa secondi  G4 P1", "G4 P1");
        AddEmbeddedConsolePreset("Imposta zero lavoro  G10 L20 P1 X0 Y0", "G10 L20 P1 X0 Y0");
        AddEmbeddedConsolePreset("Coordinate lavoro G54", "G54");
        AddEmbeddedConsolePreset("Coordinate lavoro G55", "G55");
        AddEmbeddedConsolePreset("Coordinate lavoro G56", "G56");
        AddEmbeddedConsolePreset("Coordinate lavoro G57", "G57");
        AddEmbeddedConsolePreset("Coordinate lavoro G58", "G58");
        AddEmbeddedConsolePreset("Coordinate lavoro G59", "G59");
        AddEmbeddedConsolePreset("Imposta velocità F1000", "F1000");
        AddEmbeddedConsolePreset("Imposta potenza S0", "S0");
        AddEmbeddedConsolePreset("Imposta potenza S100", "S100");
        AddEmbeddedConsolePreset("Imposta potenza S500", "S500");
        AddEmbeddedConsolePreset("Imposta potenza S1000", "S1000");
        // Selecting the placeholder raises SelectionChanged, but its empty command makes the
        // handler return at once.
        MainJobConsolePresetComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Does nothing when the combo box does not exist.
    /// </summary>
    private void AddEmbeddedConsolePreset(string label, string command)
    {
        MainJobConsolePresetComboBox?.Items.Add(new EmbeddedConsolePreset(label, command));
    }

    /// <summary>
    /// Copies the chosen preset into the input box without sending it. The reset to index 0
    /// re-enters this handler, which returns on the placeholder, and it lets the same preset be
    /// picked again.
    /// </summary>
    private void MainJobConsolePresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MainJobConsolePresetComboBox?.SelectedItem is not EmbeddedConsolePreset preset ||
            string.IsNullOrWhiteSpace(preset.Command))
        {
            return;
        }

        PutEmbeddedConsoleCommandInInput(preset.Command);
        MainJobConsolePresetComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Quick buttons carry their command in Tag; a sender that is not a Button or has no non-blank
    /// string Tag is ignored.
    /// </summary>
    private void MainJobConsoleQuickCommandButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button &&
            button.Tag is string command &&
            !string.IsNullOrWhiteSpace(command))
        {
            PutEmbeddedConsoleCommandInInput(command);
        }
    }

    /// <summary>
    /// Replaces the input text, gives the box focus and moves the caret to the end, so the user can
    /// append a value before sending.
    /// </summary>
    private void PutEmbeddedConsoleCommandInInput(string command)
    {
        if (MainJobConsoleCommandTextBox == null)
        {
            return;
        }

        MainJobConsoleCommandTextBox.Text = command;
        MainJobConsoleCommandTextBox.Focus();
        MainJobConsoleCommandTextBox.CaretIndex = MainJobConsoleCommandTextBox.Text.Length;
    }

    /// <summary>
    /// Async void event handler. SendEmbeddedConsoleInputAsync catches its own exceptions, so none
    /// should escape to the dispatcher from the send itself.
    /// </summary>
    private async void MainJobConsoleSendButton_Click(object sender, RoutedEventArgs e)
    {
        await SendEmbeddedConsoleInputAsync();
    }

    /// <summary>
    /// Only Enter sends. Marking it handled stops the key from routing any further once the send
    /// has been started.
    /// </summary>
    private async void MainJobConsoleCommandTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        await SendEmbeddedConsoleInputAsync();
    }

    /// <summary>
    /// Runs one console command from start to end. Every exit after the gate is taken goes through
    /// the finally block, which re-enables the bar and releases the gate.
    /// </summary>
    private async Task SendEmbeddedConsoleInputAsync()
    {
        // A null text box or blank text gives an empty command and nothing happens.
        string command = MainJobConsoleCommandTextBox?.Text.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(command))
        {
            return;
        }

        // WaitAsync(0) tries the semaphore without waiting, so a second send while one is in
        // flight is logged and dropped, not queued. This return comes before the try, so no
        // Release is made for a gate that was never taken.
        if (!await _embeddedConsoleCommandGate.WaitAsync(0))
        {
            AppendMainLaserLog("Consolle occupata: attendi la risposta al comando precedente.");
            return;
        }

        // runUiStarted makes sure FinishMainLaserRun runs only after
        // BeginManualLaserCommandWithoutProgress has run; success picks the final status text.
        bool runUiStarted = false;
        bool success = false;
        try
        {
            // Options are read once; their Connection is the one used for the send below.
            LaserJobOptions options = GatherMainLaserJobOptions();
            if (!CanSendEmbeddedConsoleCommand(options))
            {
                return;
            }

            if (!await EnsureFeatureAvailableAsync(ProductFeature.MachineMovement, "Consolle GRBL"))
            {
                return;
            }

            if (!await EnsureMainFrameGuideLaserOffBeforeOperationAsync("usare la consolle GRBL"))
            {
                return;
            }

            // The console's serial use is released before a lease on the same connection is
            // acquired further on.
            ReleaseGrblConsoleSerialForLaserUse("il comando dalla consolle integrata");
            // The input is cleared only once all checks have passed; the command text was already
            // captured above.
            MainJobConsoleCommandTextBox?.Clear();
            SetEmbeddedConsoleCommandBarEnabled(false);
            BeginManualLaserCommandWithoutProgress("Consolle: " + GetEmbeddedConsoleDisplayCommand(command));
            runUiStarted = true;
            AppendMainLaserLog("> " + GetEmbeddedConsoleDisplayCommand(command));

            // Single-byte realtime commands bypass the line protocol and its response window;
            // anything else is written as a newline-terminated line.
            if (TryGetEmbeddedConsoleRealtimeByte(command, out byte realtimeByte, out bool resetParser))
            {
                success = await SendEmbeddedConsoleRealtimeCommandAsync(options.Connection, realtimeByte, resetParser);
            }
            else
            {
                success = await SendEmbeddedConsoleLineCommandAsync(options.Connection, command);
            }

            // Failure paths log their own reasons inside the send methods, so only success is
            // reported here.
            if (success)
            {
                HandleSuccessfulEmbeddedConsoleCommand(options, command);
                AppendMainLaserLog("Comando consolle completato.");
            }
        }
        catch (OperationCanceledException)
        {
            AppendMainLaserLog("Comando consolle arrestato.");
        }
        catch (Exception ex)
        {
            AppendMainLaserLog("Errore consolle: " + ex.Message);
        }
        finally
        {
            if (runUiStarted)
            {
                FinishMainLaserRun(success ? "Comando consolle completato" : "Errore comando consolle");
            }

            // Runs on every path after the gate was taken, including the early returns inside the
            // try.
            SetEmbeddedConsoleCommandBarEnabled(true);
            _embeddedConsoleCommandGate.Release();
        }
    }

    /// <summary>
    /// Checks run in this order: automatic homing, a running job, then the connection settings.
    /// Only the settings check shows a message box; a running job is reported in the log.
    /// </summary>
    private bool CanSendEmbeddedConsoleCommand(LaserJobOptions options)
    {
        if (BlockLaserActionWhileAutomaticHoming("la consolle GRBL"))
        {
            return false;
        }

        if (_mainLaserJobRunning)
        {
            AppendMainLaserLog("Consolle non disponibile: attendi la fine dell'operazione in corso oppure premi STOP.");
            return false;
        }

        if (!IsLaserConnectionConfigured(options))
        {
            LocalizedMessageBox.Show(this, GetLaserConnectionValidationError(options),
                            "Consolle GRBL", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    private void SetEmbeddedConsoleCommandBarEnabled(bool enabled)
    {
        if (MainJobConsoleCommandBar != null)
        {
            MainJobConsoleCommandBar.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// Skips the check when the port is already marked verified. Otherwise it waits a settle time
    /// before verifying: zero for a reused lease, 120 ms for network links, 700 ms for others, with
    /// a 6 s limit on the reply.
    /// </summary>
    private async Task<bool> EnsureEmbeddedConsoleControllerVerifiedAsync(
        GrblConnectionLease lease,
        GrblConnectionConfiguration connection,
        CancellationToken cancellationToken)
    {
        IGrblConnection port = lease.Connection;
        if (GrblConnectionSessionManager.IsControllerVerifiedConnection(port))
        {
            return true;
        }

        AppendMainLaserLog("Verifica controller GRBL...");
        GrblControllerVerificationResult result = await GrblConnectionSessionManager.VerifyControllerAsync(
            port,
            lease.Reused
                ? TimeSpan.Zero
                : (connection.IsNetwork ? TimeSpan.FromMilliseconds(120) : TimeSpan.FromMilliseconds(700)),
            TimeSpan.FromSeconds(6),
            cancellationToken);

        // Echoes any controller text even when verification fails, so the user sees what came
        // back.
        if (!string.IsNullOrWhiteSpace(result.Response))
        {
            AppendEmbeddedConsoleResponseText(result.Response);
        }

        if (result.Success)
        {
            AppendMainLaserLog("Controller GRBL verificato.");
            return true;
        }

        // Invalidating the lease keeps the unresponsive connection from being reused for the next
        // command.
        lease.Invalidate();
        AppendMainLaserLog(
            "Il collegamento " + connection.DisplayName + " si apre, ma GRBL non risponde. " +
            "Il comando non è stato inviato.");
        return false;
    }

    /// <summary>
    /// Sends one line and waits for GRBL's terminal reply. The token covers acquire, verify and
    /// read together: the response window plus 15 s, e.g. 120 + 15 = 135 s for $H.
    /// </summary>
    private async Task<bool> SendEmbeddedConsoleLineCommandAsync(GrblConnectionConfiguration connection, string command)
    {
        TimeSpan responseWindow = GetEmbeddedConsoleLineResponseWindow(command);
        using var timeout = new CancellationTokenSource(responseWindow + TimeSpan.FromSeconds(15));
        using GrblConnectionLease lease = await GrblConnectionSessionManager.AcquireAsync(
            connection,
            timeout.Token,
            true);

        IGrblConnection port = lease.Connection;
        if (!await EnsureEmbeddedConsoleControllerVerifiedAsync(lease, connection, timeout.Token))
        {
            return false;
        }

        // GRBL takes one command per newline-terminated line; the text is trimmed again here.
        port.Write(command.Trim() + "\n");
        string response;
        try
        {
            // A stop or a timeout in the middle of a reply leaves the stream in an unknown state,
            // so the lease is discarded before the exception is rethrown.
            response = await ReadEmbeddedConsoleLineResponseAsync(port, command, responseWindow, timeout.Token);
        }
        catch (OperationCanceledException)
        {
            lease.Invalidate();
            throw;
        }

        AppendEmbeddedConsoleResponseText(response);

        // For $RST= commands the lease is always dropped. A banner or "ok" counts as success; any
        // other reply falls through to the checks below.
        if (command.Trim().StartsWith("$RST=", StringComparison.OrdinalIgnoreCase))
        {
            lease.Invalidate();
            if (ContainsEmbeddedConsoleGrblBanner(response) || ContainsEmbeddedConsoleSuccessResponse(response))
            {
                return true;
            }
        }

        // An error or alarm line still proves that a GRBL controller answered, so the port stays
        // verified even though the command failed.
        if (ContainsEmbeddedConsoleFailureResponse(response))
        {
            GrblConnectionSessionManager.MarkControllerVerified(port);
            AppendMainLaserLog("Comando rifiutato dal controller.");
            return false;
        }

        if (ContainsEmbeddedConsoleSuccessResponse(response))
        {
            GrblConnectionSessionManager.MarkControllerVerified(port);
            return true;
        }

        // With no terminal line in the window, the port is marked unverified and the lease is
        // dropped, so the next command verifies the controller again.
        GrblConnectionSessionManager.MarkControllerUnverified(port);
        lease.Invalidate();
        AppendMainLaserLog(
            $"Nessuna risposta terminale dal controller entro {Math.Ceiling(responseWindow.TotalSeconds):0} secondi.");
        return false;
    }

    /// <summary>
    /// Polls the port every 35 ms until the window ends. Text is accumulated, and the whole buffer
    /// is tested on each pass, so a reply split across reads, such as "o" then "k\r\n", is still
    /// found. When the deadline passes, whatever arrived is returned, possibly empty, and no
    /// exception is thrown.
    /// </summary>
    private async Task<string> ReadEmbeddedConsoleLineResponseAsync(
        IGrblConnection port,
        string command,
        TimeSpan responseWindow,
        CancellationToken cancellationToken)
    {
        DateTime deadline = DateTime.UtcNow + responseWindow;
        var response = new StringBuilder();
        // For $RST= an "ok" does not end the wait; only the "Grbl " banner does.
        bool isResetCommand = command.Trim().StartsWith("$RST=", StringComparison.OrdinalIgnoreCase);

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A stop request sends byte 0x18, the Ctrl+X that GRBL treats as a soft reset, and
            // then ends the command as cancelled.
            if (_mainLaserStopRequested)
            {
                try
                {
                    // Write failures are ignored here so that the stop still ends with the
                    // cancellation below.
                    port.WriteRealtime(0x18);
                }
                catch
                {
                }

                throw new OperationCanceledException("Comando consolle arrestato dall'utente.");
            }

            string chunk = SafeReadEmbeddedConsoleText(port);
            if (!string.IsNullOrEmpty(chunk))
            {
                response.Append(chunk);
                string accumulated = response.ToString();
                // Failure is tested before success, so a buffer that holds both an error and an
                // "ok" counts as a failure.
                if (ContainsEmbeddedConsoleFailureResponse(accumulated))
                {
                    // After a terminal line, one more read 80 ms later picks up trailing text from
                    // the same reply.
                    await Task.Delay(80, cancellationToken);
                    response.Append(SafeReadEmbeddedConsoleText(port));
                    break;
                }

                if ((!isResetCommand && ContainsEmbeddedConsoleSuccessResponse(accumulated)) ||
                    (isResetCommand && ContainsEmbeddedConsoleGrblBanner(accumulated)))
                {
                    await Task.Delay(80, cancellationToken);
                    response.Append(SafeReadEmbeddedConsoleText(port));
                    break;
                }
            }

            await Task.Delay(35, cancellationToken);
        }

        return response.ToString();
    }

    /// <summary>
    /// Picks how long to wait for a reply: 120 s for homing, 10 s for $RST=, 30 s for jogs, motion
    /// and M codes, 15 s otherwise. Prefix tests are case-insensitive, so "g1 x10" gets 30 s;
    /// because they are prefixes, "G10 L20 P1 X0 Y0" and "G17" also match G1 and get 30 s, and
    /// every M code matches "M".
    /// </summary>
    private static TimeSpan GetEmbeddedConsoleLineResponseWindow(string command)
    {
        string normalized = NormalizeEmbeddedConsoleCommand(command);
        if (normalized.Equals("$H", StringComparison.OrdinalIgnoreCase))
        {
            return TimeSpan.FromSeconds(120);
        }

        if (normalized.StartsWith("$RST=", StringComparison.OrdinalIgnoreCase))
        {
            return TimeSpan.FromSeconds(10);
        }

        if (normalized.StartsWith("$J=", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("G0", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("G1", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("G2", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("G3", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("M", StringComparison.OrdinalIgnoreCase))
        {
            return TimeSpan.FromSeconds(30);
        }

        return TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// True when any trimmed line is exactly "ok" in any case; text such as "okay" does not match.
    /// </summary>
    private static bool ContainsEmbeddedConsoleSuccessResponse(string response)
    {
        foreach (string line in SplitEmbeddedConsoleResponseLines(response))
        {
            if (line.Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True for lines that begin "error:" or "alarm:" in any case, e.g. "error:9" or "ALARM:1".
    /// </summary>
    private static bool ContainsEmbeddedConsoleFailureResponse(string response)
    {
        foreach (string line in SplitEmbeddedConsoleResponseLines(response))
        {
            if (line.StartsWith("error:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("alarm:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True for a line that begins "Grbl " with the trailing space, in any case.
    /// </summary>
    private static bool ContainsEmbeddedConsoleGrblBanner(string response)
    {
        foreach (string line in SplitEmbeddedConsoleResponseLines(response))
        {
            if (line.StartsWith("Grbl ", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Turning each CR into LF first means CRLF, CR-only and LF endings all split the same way.
    /// Empty entries are dropped and the rest trimmed, and a null input gives an empty array.
    /// </summary>
    private static string[] SplitEmbeddedConsoleResponseLines(string response)
    {
        return (response ?? string.Empty)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
