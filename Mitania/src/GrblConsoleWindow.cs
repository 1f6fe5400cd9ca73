using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Mitania.MachineSettings;

namespace Mitania;

/// <summary>
/// The GRBL console: a controller link of its own through the session manager, a log of what is
/// sent and received, a command line with the usual controller commands, and a macro page that
/// sends several lines in order. A confirmed controller is reported through ConnectionConfirmed.
/// </summary>
internal sealed class GrblConsoleWindow : Window
{
    private readonly GrblConnectionConfiguration _connection;
    private readonly bool _homeOnConnect;
    private readonly GrblSettingsPalette _palette;
    private readonly TabControl _tabs = new();
    private readonly TextBox _log = new();
    private readonly TextBox _commandBox = new();
    private readonly TextBox _macroBox = new();
    private readonly TextBlock _statusText = new();
    private readonly Button _connectButton;
    /// <summary>
    /// The timer ticks on the dispatcher thread, so reads, log writes and macro steps all run on
    /// the UI thread every 50 ms while a lease is held.
    /// </summary>
    private readonly DispatcherTimer _readTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly List<string> _history = new();
    private readonly Queue<string> _macroQueue = new();
    private int _historyIndex;
    private GrblConnectionLease? _lease;
    private bool _connecting;

    public GrblConsoleWindow(
        GrblConnectionConfiguration connection,
        bool lightTheme,
        double fontScale,
        bool showLicenseManagementShortcut,
        bool homeOnConnect,
        string profileName,
        GrblConsoleInitialView initialView)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The window works on its own normalized copy; the caller's configuration is never
        // changed, and listeners of ConnectionConfirmed get a further copy.
        _connection = connection.Clone();
        _connection.Normalize();
        _homeOnConnect = homeOnConnect;
        _palette = GrblSettingsPalette.Create(lightTheme);

        Title = Loc.T("Console GRBL") + (string.IsNullOrWhiteSpace(profileName) ? string.Empty : " · " + profileName);
        Width = 820;
        Height = 620;
        MinWidth = 560;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = _palette.WindowBackground;
        Foreground = _palette.PrimaryText;
        // The scale is held between 0.75 and 2.0, so a scale of 1.5 gives 19.5 and a scale of 3
        // still gives 26.
        FontSize = 13 * Math.Clamp(fontScale, 0.75, 2.0);

        var root = new DockPanel { Margin = new Thickness(12) };
        Content = root;

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        _connectButton = MakeButton("Connetti", 120, primary: true);
        _connectButton.Click += async (_, _) =>
        {
            // Only this button closes the shared session as well; closing the window or handing
            // off to an external user just ends the lease.
            if (_lease != null) Disconnect(Loc.T("Disconnesso."), closeSession: true);
            else await ConnectAsync();
        };
        var topButtons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(topButtons, Dock.Right);
        topButtons.Children.Add(_connectButton);
        // The update check runs in the main window once the console is closed.
        var updateButton = MakeButton("Cerca aggiornamenti", 150);
        updateButton.Click += (_, _) =>
        {
            WasUpdateRequested = true;
            Close();
        };
        topButtons.Children.Add(updateButton);
        top.Children.Add(topButtons);
        _statusText.Foreground = _palette.SecondaryText;
        _statusText.VerticalAlignment = VerticalAlignment.Center;
        _statusText.Text = _connection.IsConfigured ? _connection.DisplayName : _connection.ValidationError;
        top.Children.Add(_statusText);

        _log.IsReadOnly = true;
        _log.FontFamily = new FontFamily("Consolas");
        _log.TextWrapping = TextWrapping.NoWrap;
        _log.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _log.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _log.Background = _palette.InputBackground;
        _log.Foreground = _palette.PrimaryText;

        _tabs.Items.Add(new TabItem { Header = Loc.T("Console"), Content = BuildConsolePage() });
        _tabs.Items.Add(new TabItem { Header = Loc.T("Macro"), Content = BuildMacroPage() });
        root.Children.Add(_tabs);
        // Index 0 is the console page and index 1 the macro page, in the order the tabs were
        // added.
        ShowView(initialView);

        _readTimer.Tick += (_, _) => ReadIncoming();
        // Loaded and the button can both start a connection; ConnectAsync ignores a call while one
        // is held or in progress.
        Loaded += async (_, _) => await ConnectAsync();
        Closed += (_, _) => Disconnect(null, closeSession: false);
    }

    public event Action<GrblConnectionConfiguration>? ConnectionConfirmed;

    public bool WasUpdateRequested { get; private set; }

    public bool IsSerialConnected => _connection.Kind == GrblConnectionKind.Serial && _lease?.Connection.IsOpen == true;

    public bool IsConnected => _lease != null;

    public string ConnectedPortName => _connection.IsNetwork ? _connection.DisplayName : _connection.SerialPortName;

    public void ShowView(GrblConsoleInitialView view)
    {
        // Any view other than Macros opens the console page.
        _tabs.SelectedIndex = view == GrblConsoleInitialView.Macros ? 1 : 0;
    }

    /// <summary>
    /// Gives the controller back to another part of the program: the console's lease ends and the
    /// reason is written in the log.
    /// </summary>
    public void DisconnectForExternalLaserUse(string message)
    {
        Disconnect(message, closeSession: false);
    }

    private UIElement BuildConsolePage()
    {
        var page = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var quick = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(quick, Dock.Top);
        page.Children.Add(quick);
        // These go out as ordinary lines with a line end, unlike the realtime buttons below.
        foreach (var (label, command) in new[] { ("Stato ?", "?"), ("Parametri $$", "$$"), ("Info $I", "$I"), ("Stato parser $G", "$G"), ("Homing $H", "$H"), ("Sblocca $X", "$X") })
        {
            var button = MakeButton(label, 96);
            button.Click += (_, _) => SendLine(command);
            quick.Children.Add(button);
        }
        var hold = MakeButton("Pausa !", 80);
        hold.Click += (_, _) => SendRealtime((byte)'!', "!");
        quick.Children.Add(hold);
        var resume = MakeButton("Riprendi ~", 90);
        resume.Click += (_, _) => SendRealtime((byte)'~', "~");
        quick.Children.Add(resume);
        var reset = MakeButton("Reset Ctrl-X", 100);
        // Realtime bytes go out alone, without a line end, and are not queued behind buffered
        // lines.
        reset.Click += (_, _) => SendRealtime(0x18, "Ctrl-X");
        quick.Children.Add(reset);

        var input = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(input, Dock.Bottom);
        page.Children.Add(input);
        var send = MakeButton("Invia", 90, primary: true);
        send.Click += (_, _) => SendCommandBox();
        DockPanel.SetDock(send, Dock.Right);
        input.Children.Add(send);
        _commandBox.FontFamily = new FontFamily("Consolas");
        _commandBox.Background = _palette.InputBackground;
        _commandBox.Foreground = _palette.PrimaryText;
        _commandBox.PreviewKeyDown += CommandBox_PreviewKeyDown;
        input.Children.Add(_commandBox);

        page.Children.Add(_log);
        return page;
    }

    private UIElement BuildMacroPage()
    {
        var page = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var hint = new TextBlock
        {
            Text = Loc.T("Una riga per comando. Le righe vuote e i commenti tra parentesi o dopo ';' non vengono inviati."),
            Foreground = _palette.SecondaryText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        };
        DockPanel.SetDock(hint, Dock.Top);
        page.Children.Add(hint);
        var run = MakeButton("Esegui macro", 130, primary: true);
        run.HorizontalAlignment = HorizontalAlignment.Right;
        run.Margin = new Thickness(0, 6, 0, 0);
        run.Click += (_, _) =>
        {
            // GRBL's receive buffer is small: the lines go one at a time, each after the
            // controller's ok (or error) for the one before.
            _macroQueue.Clear();
            // Lines with Windows line ends keep a trailing '\r' here; StripComment's Trim removes
            // it.
            foreach (var line in _macroBox.Text.Split('\n'))
            {
                var command = StripComment(line);
                if (command.Length > 0) _macroQueue.Enqueue(command);
            }
            // Only the first line is sent here; ReadIncoming sends each following one on a reply.
            if (_macroQueue.Count > 0) SendLine(_macroQueue.Dequeue());
        };
        DockPanel.SetDock(run, Dock.Bottom);
        page.Children.Add(run);
        _macroBox.AcceptsReturn = true;
        _macroBox.FontFamily = new FontFamily("Consolas");
        _macroBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _macroBox.Background = _palette.InputBackground;
        _macroBox.Foreground = _palette.PrimaryText;
        page.Children.Add(_macroBox);
        return page;
    }

    private Button MakeButton(string text, double width, bool primary = false) =>
        GrblSettingsButtonFactory.Create(text, width, 30, new Thickness(10, 0, 10, 0), new Thickness(0, 0, 6, 0), _palette, primary);

    /// <summary>
    /// For example, "G0 X10 (move) ; fast" becomes "G0 X10". The ';' cut comes first, so a ';'
    /// inside parentheses also ends the line. An unclosed '(' drops the rest of the line, and a ')'
    /// with no open '(' is kept.
    /// </summary>
    private static string StripComment(string line)
    {
        var text = line;
        var semicolon = text.IndexOf(';');
        if (semicolon >= 0) text = text[..semicolon];
        var builder = new StringBuilder();
        var depth = 0;
        foreach (var ch in text)
        {
            if (ch == '(') depth++;
            else if (ch == ')' && depth > 0) depth--;
            else if (depth == 0) builder.Append(ch);
        }
        return builder.ToString().Trim();
    }

    private async Task ConnectAsync()
    {
        if (_lease != null || _connecting)
            return;
        if (!_connection.IsConfigured)
        {
            AppendLog("! " + _connection.ValidationError);
            return;
        }

        _connecting = true;
        _connectButton.IsEnabled = false;
        _statusText.Text = Loc.T("Connessione a") + " " + _connection.DisplayName + "...";
        try
        {
            // The 15 seconds cover both acquiring the link and verifying the controller.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var lease = await GrblConnectionSessionManager.AcquireAsync(_connection, cancellation.Token, keepSerialOpen: true);
            // The lease is stored before verification so that the catch path's Disconnect releases
            // it if verification throws.
            _lease = lease;
            var result = await GrblConnectionSessionManager.VerifyControllerAsync(
                lease.Connection,
                lease.Reused ? TimeSpan.Zero : (_connection.IsNetwork ? TimeSpan.FromMilliseconds(120) : TimeSpan.FromMilliseconds(700)),
                TimeSpan.FromSeconds(6),
                cancellation.Token);
            if (!string.IsNullOrWhiteSpace(result.Response))
                AppendLog(result.Response.TrimEnd());
            if (result.Success)
            {
                _statusText.Text = Loc.T("Controller GRBL verificato") + " · " + _connection.DisplayName;
                ConnectionConfirmed?.Invoke(_connection.Clone());
                if (_homeOnConnect)
                    SendLine("$H");
            }
            else
            {
                _statusText.Text = Loc.T("Collegamento aperto, controller non verificato") + " · " + _connection.DisplayName;
            }
            // The link stays open and reading starts even when the controller was not verified.
            _connectButton.Content = Loc.T("Disconnetti");
            _readTimer.Start();
        }
        catch (Exception ex)
        {
            // Disconnect resets the status text, so the failure text must be set after it.
            Disconnect(null, closeSession: false);
            _statusText.Text = Loc.T("Connessione non riuscita");
            AppendLog("! " + ex.Message);
        }
        finally
        {
            _connecting = false;
            _connectButton.IsEnabled = true;
        }
    }

    private void Disconnect(string? message, bool closeSession)
    {
        _readTimer.Stop();
        _macroQueue.Clear();
        // The field is cleared before Dispose so that any call made during disposal already sees
        // no lease.
        var lease = _lease;
        _lease = null;
        if (lease != null)
        {
            lease.Dispose();
            if (closeSession)
                GrblConnectionSessionManager.CloseIfMatches(_connection.SessionKey);
        }
        if (!string.IsNullOrWhiteSpace(message))
            AppendLog("> " + message);
        _connectButton.Content = Loc.T("Connetti");
        _statusText.Text = _connection.DisplayName;
    }

    private void ReadIncoming()
    {
        var port = _lease?.Connection;
        if (port == null)
            return;
        try
        {
            // A port found closed ends the lease here without closing the session.
            if (!port.IsOpen)
            {
                Disconnect(Loc.T("Collegamento chiuso dal controller."), closeSession: false);
                return;
            }
            if (port.BytesToRead == 0)
                return;
            // Dropping '\r' makes '\n' the only line separator for the split below.
            var text = port.ReadExisting().Replace("\r", string.Empty);
            AppendLog(text.TrimEnd('\n'));
            foreach (var line in text.Split('\n'))
            {
                var reply = line.Trim();
                // Each "ok" or "error" reply releases exactly one queued line, so an error does
                // not stop the macro.
                if (_macroQueue.Count > 0 && (reply == "ok" || reply.StartsWith("error", StringComparison.OrdinalIgnoreCase)))
                    SendLine(_macroQueue.Dequeue());
            }
        }
        catch (Exception ex)
        {
            Disconnect("! " + ex.Message, closeSession: false);
        }
    }

    private void SendCommandBox()
    {
        var command = _commandBox.Text.Trim();
        if (command.Length == 0)
            return;
        _history.Add(command);
        // The index sits one past the last entry, so the first Up shows the most recent command.
        _historyIndex = _history.Count;
        _commandBox.Clear();
        // A lone '?' is the realtime status query and goes out without a line end.
        if (command == "?")
            SendRealtime((byte)'?', "?");
        else
            SendLine(command);
    }

    private void SendLine(string command)
    {
        if (_lease == null)
        {
            AppendLog("! " + Loc.T("Non connesso."));
            return;
        }
        try
        {
            _lease.Connection.Write(command + "\n");
            AppendLog("> " + command);
        }
        catch (Exception ex)
        {
            Disconnect("! " + ex.Message, closeSession: false);
        }
    }

    private void SendRealtime(byte command, string label)
    {
        if (_lease == null)
        {
            AppendLog("! " + Loc.T("Non connesso."));
            return;
        }
        try
        {
            _lease.Connection.WriteRealtime(command);
            AppendLog("> " + label);
        }
        catch (Exception ex)
        {
            Disconnect("! " + ex.Message, closeSession: false);
        }
    }

    private void CommandBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends; the arrows walk through the commands already sent.
        if (e.Key == Key.Enter)
        {
            SendCommandBox();
            e.Handled = true;
        }
        else if (e.Key == Key.Up && _history.Count > 0)
        {
            // The index stays within 0..Count; Up at the oldest entry keeps showing it.
            _historyIndex = Math.Max(0, _historyIndex - 1);
            _commandBox.Text = _history[_historyIndex];
            _commandBox.CaretIndex = _commandBox.Text.Length;
            e.Handled = true;
        }
        else if (e.Key == Key.Down && _history.Count > 0)
        {
            // Reaching Count means past the newest entry, which shows an empty box.
            _historyIndex = Math.Min(_history.Count, _historyIndex + 1);
            _commandBox.Text = _historyIndex < _history.Count ? _history[_historyIndex] : string.Empty;
            _commandBox.CaretIndex = _commandBox.Text.Length;
            e.Handled = true;
        }
    }

    private void AppendLog(string text)
    {
        // Empty text is skipped, so no blank line is added for an empty read or message.
        if (string.IsNullOrEmpty(text))
            return;
        _log.AppendText(text + Environment.NewLine);
        // Past 200,000 characters the log is cut back to its last 150,000.
        if (_log.Text.Length > 200_000)
            _log.Text = _log.Text[^150_000..];
        _log.ScrollToEnd();
    }
}
