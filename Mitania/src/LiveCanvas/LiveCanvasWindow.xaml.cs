/*
 * Pairing window that lists the session's URLs, renders the selected one as a QR code, mirrors
 * session status, and forwards user actions to LiveCanvasSession: QR mode switch, controller mode,
 * token rotation and remote-start arming. Two sources drive RefreshState: session Changed events,
 * which are marshalled to the UI thread, and a 500 ms background timer. RefreshAddresses and
 * RefreshControllerControls repopulate their combo boxes under reentrancy flags, so the
 * SelectionChanged handlers ignore programmatic changes. The QR mode field chooses both the listed
 * URL family and the local URL the browser button opens. After ShowForPairing, the first rise in
 * connected clients hides the window, and the hide waits until the controller designer dialog has
 * closed if it is open.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Mitania.LiveCanvas;

/// <summary>
/// Finestra di collegamento di LiveCanvas: mostra QR/URL HTTPS, stato della sessione
/// ed espone rotazione token e chiusura del server locale.
/// </summary>
public partial class LiveCanvasWindow : Window
{
    /// <summary>
    /// Chooses which URL family is listed and drawn as a QR code: plain HTTP, the HTTPS certificate
    /// setup page, or the HTTPS remote.
    /// </summary>
    private enum LiveCanvasQrMode
    {
        StableHttp,
        SecuritySetup,
        SecureHttps
    }

    private readonly LiveCanvasSession _session;
    /// <summary>
    /// True at construction and set again by ShowForPairing; the first new connection clears it
    /// when it hides the window, so later connections leave the window visible.
    /// </summary>
    private bool _hideAfterNextConnection = true;
    private readonly DispatcherTimer _refreshTimer;
    private readonly bool _lightTheme;
    /// <summary>
    /// Set while RefreshAddresses rewrites the address combo box, so nested calls and
    /// AddressComboBox_SelectionChanged return without doing anything.
    /// </summary>
    private bool _refreshingAddresses;
    /// <summary>
    /// Set while RefreshControllerControls sets the mode index, so
    /// ControllerModeComboBox_SelectionChanged does not write that change back to the session.
    /// </summary>
    private bool _refreshingControllerMode;
    private bool _designerOpen;
    /// <summary>
    /// Records an auto-hide that was requested while the designer dialog was open;
    /// EditControllerButton_Click performs it after the dialog returns.
    /// </summary>
    private bool _pendingHideAfterDesigner;
    private LiveCanvasQrMode _qrMode = LiveCanvasQrMode.StableHttp;
    /// <summary>
    /// Client count from the last successful RefreshState; only a strictly larger count is treated
    /// as a new connection.
    /// </summary>
    private int _lastConnectedClients = 0;

    internal LiveCanvasWindow(LiveCanvasSession session, bool lightTheme)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _lightTheme = lightTheme;
        ApplyThemeBeforeInitialize(lightTheme);
        InitializeComponent();
        // ApplyTheme runs after InitializeComponent, so its Resources assignments replace any
        // same-key entries loaded by InitializeComponent.
        ApplyTheme(lightTheme);
        // Runs after InitializeComponent so it clamps the sizes the markup has already set.
        FitToCurrentWorkArea();
        // Subscribed here and removed in the Closed handler, so the session's event stops
        // referencing a window that is gone.
        _session.Changed += Session_Changed;

        // Background priority lets ticks yield to input and rendering; each tick rebuilds the
        // client state, which also feeds the auto-hide check.
        _refreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _refreshTimer.Tick += (_, _) => RefreshState();

        // Controls are first filled on Loaded; selectFirst true starts the list on its first URL.
        Loaded += (_, _) =>
        {
            RefreshAddresses(selectFirst: true);
            RefreshControllerControls();
            RefreshState();
            _refreshTimer.Start();
        };

        // After Close the instance cannot be shown again, unlike after Hide, so the timer and the
        // event handler are released here.
        Closed += (_, _) =>
        {
            _refreshTimer.Stop();
            _session.Changed -= Session_Changed;
        };
    }

    // Adatta le dimensioni della finestra all'area di lavoro corrente.
    private void FitToCurrentWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        // Example: on a 1366×728 work area MaxWidth becomes 1346 and MaxHeight becomes 708, with
        // floors of 420 and 380 on very small screens; the current and minimum sizes are then
        // clamped so neither exceeds the maximum.
        MaxWidth = Math.Max(420, workArea.Width - 20);
        MaxHeight = Math.Max(380, workArea.Height - 20);
        Width = Math.Min(Width, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
        MinWidth = Math.Min(MinWidth, MaxWidth);
        MinHeight = Math.Min(MinHeight, MaxHeight);
    }

    private void Session_Changed(object? sender, EventArgs e)
    {
        // The session may raise Changed on another thread, so the handler re-posts itself to the
        // UI dispatcher and returns; the refresh then runs once, on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(new Action(() => Session_Changed(sender, e)));
            return;
        }

        // selectFirst false keeps the user's current URL whenever it is still offered.
        RefreshAddresses(selectFirst: false);
        RefreshControllerControls();
        RefreshState();
    }

    // RefreshAddresses ricarica gli indirizzi per la modalità QR corrente.
    private void RefreshAddresses(bool selectFirst)
    {
        if (_refreshingAddresses)
        {
            return;
        }

        _refreshingAddresses = true;
        try
        {
            // Captured before ItemsSource is replaced, because replacing the source clears the
            // selection.
            var previous = AddressComboBox.SelectedItem as string;
            // ToArray takes a snapshot so the combo box and the Contains check below see the same
            // list; any mode not named here falls back to the HTTP list.
            var urls = _qrMode switch
            {
                LiveCanvasQrMode.SecuritySetup => _session.AllSetupUrls.ToArray(),
                LiveCanvasQrMode.SecureHttps => _session.AllSecureUrls.ToArray(),
                _ => _session.AllHttpUrls.ToArray()
            };
            AddressComboBox.ItemsSource = urls;

            // Example: the list changes from [A, B] to [B, C] while B is selected, so B stays
            // selected; if B had vanished, index 0 (C) would be chosen instead. The comparison is
            // exact and case-sensitive.
            if (!selectFirst && previous is not null && urls.Contains(previous, StringComparer.Ordinal))
            {
                AddressComboBox.SelectedItem = previous;
            }
            else if (urls.Length > 0)
            {
                AddressComboBox.SelectedIndex = 0;
            }
            else
            {
                // With no URLs the preview is cleared here; DisplaySelectedAddress then also shows
                // the no-address message.
                UrlTextBox.Text = string.Empty;
                QrImage.Source = null;
            }
        }
        finally
        {
            _refreshingAddresses = false;
        }

        // Called after the guard is released, because SelectionChanged events raised during the
        // update were ignored; this renders the final selection once.
        DisplaySelectedAddress();
    }

    // RefreshState aggiorna lo stato mostrato; nasconde la finestra dopo il primo nuovo collegamento.
    private void RefreshState()
    {
        LiveCanvasClientState state;
        try
        {
            // If building the state throws, the whole refresh is skipped, leaving the previous
            // text and _lastConnectedClients unchanged until a later tick.
            state = _session.BuildClientState();
        }
        catch
        {
            return;
        }

        // Example: a count going 1 → 2 counts as a new connection; so does 2 → 1 → 2, because the
        // baseline follows the count down.
        var newConnection = state.ConnectedClients > _lastConnectedClients;
        _lastConnectedClients = state.ConnectedClients;
        ServerStatusText.Text = state.Runtime.LaserRunning
            ? Loc.K("Progress.Running")
            : Loc.K("LiveCanvas.SessionActive");
        // A running laser shows the danger brush and an idle one the success brush; the named
        // colors are used only when the resource lookup finds nothing.
        ServerStatusDot.Fill = FindBrush(state.Runtime.LaserRunning ? "LcDangerBrush" : "LcSuccessBrush", state.Runtime.LaserRunning ? Colors.IndianRed : Colors.MediumSeaGreen);
        // The two HTTPS QR buttons are enabled only while the session reports HTTPS; their click
        // handlers check the same flag again.
        if (SecuritySetupButton is not null) SecuritySetupButton.IsEnabled = _session.HttpsEnabled;
        if (SecureRemoteButton is not null) SecureRemoteButton.IsEnabled = _session.HttpsEnabled;
        CameraStatusText.Text = state.Runtime.CameraMessage;
        CameraStatusText.Foreground = FindBrush(state.Runtime.CameraReady ? "LcTextBrush" : "LcMutedBrush", state.Runtime.CameraReady ? Colors.White : Colors.Gray);
        ClientStatusText.Text = state.ConnectedClients switch
        {
            0 => "Nessun telefono collegato",
            1 => "1 dispositivo collegato",
            _ => $"{state.ConnectedClients} dispositivi collegati"
        };
        SessionStatusText.Text = state.StatusMessage;
        // Rewritten on every refresh, so the remaining armed seconds count down on the button at
        // the timer's pace.
        ArmRemoteStartButton.Content = state.RemoteStartArmed
            ? Loc.F("Avvio remoto armato · {0} s", state.ArmedSecondsRemaining)
            : Loc.T("Arma avvio remoto");

        // The flag is cleared before hiding, so at most one auto-hide happens per pairing round.
        if (_hideAfterNextConnection && newConnection && IsVisible)
        {
            _hideAfterNextConnection = false;
            if (_designerOpen)
            {
                // While the modal designer is open the hide is only recorded;
                // EditControllerButton_Click carries it out once the dialog closes.
                _pendingHideAfterDesigner = true;
            }
            else
            {
                // Hide is posted at ContextIdle instead of being called inline, so it runs after
                // the current refresh and any higher-priority dispatcher work.
                _ = Dispatcher.BeginInvoke(new Action(Hide), DispatcherPriority.ContextIdle);
            }
        }
    }

    // RefreshControllerControls aggiorna i comandi del controller.
    private void RefreshControllerControls()
    {
        if (ControllerModeComboBox is null)
        {
            return;
        }

        var layout = _session.GetRemoteControllerSnapshot();
        // Guards the index assignment below against being treated as a user choice that would
        // rewrite the session layout.
        _refreshingControllerMode = true;
        try
        {
            // Le voci sono poche e fisse: l'indice è più stabile degli item localizzabili.
            ControllerModeComboBox.SelectedIndex = string.Equals(layout.Mode, "custom", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Any mode other than "custom", compared without regard to case, selects index 0; the
            // edit button is enabled only for index 1.
            EditControllerButton.IsEnabled = ControllerModeComboBox.SelectedIndex == 1;
            // Dimensions use the "0.#" format, so 210.0 prints as 210 and 297.5 prints as 297.5.
            ControllerModeStatusText.Text = ControllerModeComboBox.SelectedIndex == 1
                ? Loc.F("Dynamic.238", $"{layout.Name} · {layout.Buttons.Count} tasti · piano {layout.SurfaceWidthMm:0.#} × {layout.SurfaceHeightMm:0.#} mm. Le modifiche dell'editor arrivano sul telefono in tempo reale.")
                : "Tutti i comandi, le categorie e la grafica standard di Vectorforge.";
        }
        finally
        {
            _refreshingControllerMode = false;
        }
    }

    private void ControllerModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic changes, and any selection events raised before the window has
        // loaded, such as those during InitializeComponent.
        if (_refreshingControllerMode || ControllerModeComboBox is null || !IsLoaded)
        {
            return;
        }

        // The snapshot is edited locally; the change reaches the session only through
        // UpdateRemoteController.
        var layout = _session.GetRemoteControllerSnapshot();
        var custom = ControllerModeComboBox.SelectedIndex == 1;
        layout.Mode = custom ? "custom" : "default";
        if (custom)
        {
            // Switching to custom seeds the layout with starter buttons built from the session's
            // current command list; switching to default changes only the mode.
            layout.PopulateStarterButtons(_session.BuildClientState().Commands);
        }
        _session.UpdateRemoteController(layout, custom ? "Controller personalizzato attivato." : "Controller predefinito attivato.");
        // Reads the layout back from the session, so the status text shows what was stored.
        RefreshControllerControls();
    }

    private void EditControllerButton_Click(object sender, RoutedEventArgs e)
    {
        var layout = _session.GetRemoteControllerSnapshot();
        // Applies the same switch and seeding as the mode combo box, so the designer opens on a
        // custom layout.
        if (!string.Equals(layout.Mode, "custom", StringComparison.OrdinalIgnoreCase))
        {
            layout.Mode = "custom";
            layout.PopulateStarterButtons(_session.BuildClientState().Commands);
            _session.UpdateRemoteController(layout, "Controller personalizzato attivato.");
        }

        _designerOpen = true;
        // Cleared on entry so only a hide requested during this dialog is carried out afterwards.
        _pendingHideAfterDesigner = false;
        try
        {
            var designer = new LiveCanvasRemoteDesignerWindow(_session, _lightTheme)
            {
                Owner = this
            };
            // ShowDialog blocks this handler but runs a nested dispatcher loop, so timer ticks and
            // session events keep calling RefreshState while the designer is open; that is why
            // _designerOpen is checked there.
            designer.ShowDialog();
        }
        finally
        {
            // Inside finally, so the flag is reset and any deferred hide is applied even if the
            // designer throws.
            _designerOpen = false;
            RefreshControllerControls();
            if (_pendingHideAfterDesigner && IsVisible)
            {
                _pendingHideAfterDesigner = false;
                Hide();
            }
        }
    }

    internal void ClosePermanently()
    {
        // Close fires the Closed handler, which stops the timer and unsubscribes; the auto-hide
        // path uses Hide instead, so the window can be shown again.
        Close();
    }

    // ShowForPairing mostra la finestra per collegare un nuovo dispositivo.
    internal void ShowForPairing()
    {
        try
        {
            // The current count becomes the baseline, so only a device connecting after this call
            // triggers the auto-hide; if the state cannot be built the baseline is 0, and any
            // connected client then counts as new on the next successful refresh.
            _lastConnectedClients = _session.BuildClientState().ConnectedClients;
        }
        catch
        {
            _lastConnectedClients = 0;
        }

        _hideAfterNextConnection = true;
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Refreshes at once instead of waiting up to 500 ms for the next tick.
        RefreshState();
    }

    private void AddressComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by RefreshAddresses are skipped; it calls DisplaySelectedAddress
        // itself when it finishes.
        if (_refreshingAddresses)
        {
            return;
        }

        DisplaySelectedAddress();
    }

    // DisplaySelectedAddress mostra link e QR dell'indirizzo selezionato.
    private void DisplaySelectedAddress()
    {
        // A null, non-string or blank selection clears the link and the QR code and shows the
        // no-address message.
        if (AddressComboBox.SelectedItem is not string url || string.IsNullOrWhiteSpace(url))
        {
            UrlTextBox.Text = string.Empty;
            QrImage.Source = null;
            QrStatusText.Text = Loc.T("Nessun indirizzo di rete disponibile.");
            QrStatusText.Visibility = Visibility.Visible;
            return;
        }

        UrlTextBox.Text = url;

        // The title and help text follow the QR mode, not the URL; both are null-checked before
        // use.
        if (QrModeTitleText is not null)
        {
            QrModeTitleText.Text = _qrMode switch
            {
                LiveCanvasQrMode.SecuritySetup => "Configurazione HTTPS del telefono",
                LiveCanvasQrMode.SecureHttps => "Vectorforge Remote vocale HTTPS",
                _ => "Vectorforge Remote stabile"
            };
        }

        if (QrModeHelpText is not null)
        {
            QrModeHelpText.Text = _qrMode switch
            {
                LiveCanvasQrMode.SecuritySetup => "Scansiona questo QR una sola volta, scarica il certificato e installalo come certificato CA. Poi passa al QR Remote vocale.",
                LiveCanvasQrMode.SecureHttps => "Usa questo QR per il microfono diretto nel browser. Richiede la configurazione HTTPS iniziale.",
                _ => "Questo QR HTTP deve sempre caricare la pulsantiera. La voce diretta richiede invece il QR HTTPS."
            };
        }

        try
        {
            // On failure the QR image is cleared and the error appears both under the QR area and
            // in the session status; the URL stays in the text box so it can still be copied.
            QrImage.Source = LiveCanvasQrCode.Render(url, 300);
            QrStatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            QrImage.Source = null;
            QrStatusText.Text = Loc.T("QR non generato. Usa Copia link.\n\n") + ex.Message;
            QrStatusText.Visibility = Visibility.Visible;
            SessionStatusText.Text = Loc.T("QR non generato: ") + ex.Message;
        }
    }

    // ShowStableRemoteQr Click prepara o mostra il QR HTTP stabile.
    private void ShowStableRemoteQr_Click(object sender, RoutedEventArgs e)
    {
        // The HTTP mode needs no HTTPS check; selectFirst true starts the new list on its first
        // URL.
        _qrMode = LiveCanvasQrMode.StableHttp;
        RefreshAddresses(selectFirst: true);
        SessionStatusText.Text = Loc.T("Remote stabile HTTP pronto. Deve funzionare anche senza certificato.");
    }

    // ShowSecuritySetupQr Click prepara o mostra il QR HTTPS di installazione.
    private void ShowSecuritySetupQr_Click(object sender, RoutedEventArgs e)
    {
        // When the session has no HTTPS, the mode and the list stay as they were and only the
        // status text changes.
        if (!_session.HttpsEnabled)
        {
            SessionStatusText.Text = Loc.T("HTTPS vocale non disponibile. Il Remote stabile HTTP resta utilizzabile.");
            return;
        }

        _qrMode = LiveCanvasQrMode.SecuritySetup;
        RefreshAddresses(selectFirst: true);
        SessionStatusText.Text = Loc.T("QR configurazione HTTPS: sul telefono installa il certificato Vectorforge una sola volta.");
    }

    // ShowSecureRemoteQr Click prepara o mostra il QR HTTPS del remote vocale.
    private void ShowSecureRemoteQr_Click(object sender, RoutedEventArgs e)
    {
        if (!_session.HttpsEnabled)
        {
            SessionStatusText.Text = Loc.T("HTTPS vocale non disponibile. Il Remote stabile HTTP resta utilizzabile.");
            return;
        }

        _qrMode = LiveCanvasQrMode.SecureHttps;
        RefreshAddresses(selectFirst: true);
        SessionStatusText.Text = Loc.T("QR Remote HTTPS pronto. Chrome potrà chiedere il permesso microfono al primo utilizzo.");
    }

    private void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(UrlTextBox.Text))
        {
            return;
        }

        try
        {
            // Clipboard access can throw when another process holds the clipboard; the error is
            // shown in the status text instead of propagating.
            Clipboard.SetText(UrlTextBox.Text);
            SessionStatusText.Text = Loc.T("Collegamento copiato negli appunti.");
        }
        catch (Exception ex)
        {
            SessionStatusText.Text = Loc.T("Impossibile copiare il collegamento: ") + ex.Message;
        }
    }

    private void OpenBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(UrlTextBox.Text))
        {
            return;
        }

        try
        {
            // The browser opens the PC-local URL matching the current mode rather than the phone
            // URL; the text box URL is used only when the local one is blank.
            var setupPc = _session.LocalPcSetupUrl;
            var securePc = _session.LocalPcSecureUrl;
            var urlToOpen = _qrMode switch
            {
                LiveCanvasQrMode.SecuritySetup => setupPc,
                LiveCanvasQrMode.SecureHttps => securePc,
                _ => _session.LocalPcHttpUrl
            };

            // UseShellExecute is required on .NET Core for a URL to open in the default browser;
            // that runtime defaults it to false.
            Process.Start(new ProcessStartInfo(string.IsNullOrWhiteSpace(urlToOpen) ? UrlTextBox.Text : urlToOpen)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SessionStatusText.Text = Loc.T("Browser non aperto: ") + ex.Message;
        }
    }

    /// <summary>
    /// Nothing is refreshed here; the button label picks up the armed countdown on the next Changed
    /// event or timer tick.
    /// </summary>
    private void ArmRemoteStart_Click(object sender, RoutedEventArgs e)
    {
        // A zero duration arms for the session's default of five minutes.
        _session.ArmRemoteStart(TimeSpan.Zero);
    }

    private void RotateQr_Click(object sender, RoutedEventArgs e)
    {
        _session.RotateToken();
        // Re-reads the URL lists after the rotation and selects their first entry, so the QR code
        // shows a current address.
        RefreshAddresses(selectFirst: true);
    }

    private void CloseSession_Click(object sender, RoutedEventArgs e)
    {
        // Closes the window the same way ClosePermanently does, running the same Closed cleanup.
        Close();
    }


    // FindBrush legge i dati senza effetti collaterali.
    private Brush FindBrush(string key, Color fallback)
        => TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    private void ApplyThemeBeforeInitialize(bool lightTheme)
    {
        // Intenzionalmente vuoto: tutte le risorse sono applicate da ApplyTheme().
    }

    private void ApplyTheme(bool lightTheme)
    {
        // The light branch overrides the system color keys used by standard controls and sets
        // every Lc brush; the dark branch sets only the system keys, so Lc lookups there resolve
        // through resource lookup or the FindBrush fallback.
        if (lightTheme)
        {
            Resources[SystemColors.WindowBrushKey] = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            Resources[SystemColors.ControlBrushKey] = new SolidColorBrush(Color.FromRgb(238, 242, 246));
            Resources[SystemColors.ControlTextBrushKey] = new SolidColorBrush(Color.FromRgb(24, 31, 40));
            Resources[SystemColors.WindowTextBrushKey] = new SolidColorBrush(Color.FromRgb(24, 31, 40));
            Resources[SystemColors.HighlightBrushKey] = new SolidColorBrush(Color.FromRgb(205, 226, 242));
            Resources[SystemColors.HighlightTextBrushKey] = new SolidColorBrush(Color.FromRgb(24, 31, 40));

            Resources["LcWindowBrush"] = new SolidColorBrush(Color.FromRgb(244, 247, 250));
            Resources["LcPanelBrush"] = new SolidColorBrush(Colors.White);
            Resources["LcPanelAltBrush"] = new SolidColorBrush(Color.FromRgb(238, 242, 246));
            Resources["LcBorderBrush"] = new SolidColorBrush(Color.FromRgb(194, 205, 217));
            Resources["LcTextBrush"] = new SolidColorBrush(Color.FromRgb(24, 31, 40));
            Resources["LcMutedBrush"] = new SolidColorBrush(Color.FromRgb(82, 98, 117));
            Resources["LcAccentBrush"] = new SolidColorBrush(Color.FromRgb(2, 132, 199));
            Resources["LcSuccessBrush"] = new SolidColorBrush(Color.FromRgb(5, 150, 105));
            Resources["LcWarningBrush"] = new SolidColorBrush(Color.FromRgb(180, 83, 9));
            Resources["LcDangerBrush"] = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            Resources["LcIconBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(229, 240, 249));
            Resources["LcIconBorderBrush"] = new SolidColorBrush(Color.FromRgb(92, 150, 188));
            Resources["LcCameraBadgeBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(224, 245, 237));
            Resources["LcCameraBadgeBorderBrush"] = new SolidColorBrush(Color.FromRgb(98, 181, 154));
            Resources["LcEndBackgroundBrush"] = new SolidColorBrush(Color.FromRgb(255, 235, 238));
            Resources["LcEndBorderBrush"] = new SolidColorBrush(Color.FromRgb(222, 139, 151));
            Resources["LcFieldHoverBrush"] = new SolidColorBrush(Color.FromRgb(226, 235, 243));
            Resources["LcFieldSelectedBrush"] = new SolidColorBrush(Color.FromRgb(205, 226, 242));
        }
        else
        {
            Resources[SystemColors.WindowBrushKey] = new SolidColorBrush(Color.FromRgb(12, 20, 32));
            Resources[SystemColors.ControlBrushKey] = new SolidColorBrush(Color.FromRgb(12, 20, 32));
            Resources[SystemColors.ControlTextBrushKey] = new SolidColorBrush(Color.FromRgb(240, 245, 253));
            Resources[SystemColors.WindowTextBrushKey] = new SolidColorBrush(Color.FromRgb(240, 245, 253));
            Resources[SystemColors.HighlightBrushKey] = new SolidColorBrush(Color.FromRgb(22, 78, 115));
            Resources[SystemColors.HighlightTextBrushKey] = new SolidColorBrush(Colors.White);
        }

        // Set after the resources so FindBrush sees the light-theme brushes; in the dark theme the
        // fallback colors apply when lookup finds nothing.
        Background = FindBrush("LcWindowBrush", lightTheme ? Colors.WhiteSmoke : Color.FromRgb(9, 14, 22));
        Foreground = FindBrush("LcTextBrush", lightTheme ? Colors.Black : Colors.White);
    }
}
