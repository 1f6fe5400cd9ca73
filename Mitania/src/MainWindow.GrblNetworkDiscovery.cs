/*
 * Runs the dialog that sets up and verifies a network (TCP or WebSocket) link to a GRBL
 * controller, and stores it as the machine's connection. ConnectWiFiCore builds the window from
 * the saved machine settings and attaches handlers that live in GrblNetworkDiscoveryWindow, which
 * holds the controls and the verification state. Automatic discovery, endpoint search and the
 * connection test all fill the fields and probe the controller. Only a probe that gets a
 * recognisable GRBL reply sets verifiedConnection, and saving requires it. Any later edit clears
 * it and closes the matching session through GrblConnectionSessionManager. The two searches each
 * track a CancellationTokenSource, so a second click cancels the search that is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Mitania.Localization;
using Microsoft.Win32;
using SkiaSharp;
using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsOpenFileDialog = System.Windows.Forms.OpenFileDialog;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsSaveFileDialog = System.Windows.Forms.SaveFileDialog;
using WpfDataFormats = System.Windows.DataFormats;
using WpfPoint = System.Windows.Point;

namespace Mitania
{
    public partial class MainWindow
    {
        private sealed partial class GrblNetworkDiscoveryWindow
        {
            /// <summary>
            /// This flag is set only for the duration of ApplyDiscoveryResult's field assignments.
            /// </summary>
            public bool suppressVerificationReset;

            /// <summary>
            /// When this is non-null, the connection got a GRBL reply or came from a confirmed
            /// discovery result. Every path that changes it also sets saveButton.IsEnabled to
            /// match.
            /// </summary>
            public GrblConnectionConfiguration verifiedConnection;

            public Button saveButton;

            public ComboBox kindBox;

            public TextBox hostBox;

            public TextBox networkPortBox;

            public TextBox pathBox;

            public CheckBox tlsBox;

            public MainWindow owner;

            public TextBlock status;

            public Window dialog;

            public ComboBox discoveredDevicesBox;

            /// <summary>
            /// This is non-null only while an automatic discovery is running. DiscoverButton_Click
            /// uses it both as the running flag and as the handle for cancelling.
            /// </summary>
            public CancellationTokenSource discoveryCancellation;

            /// <summary>
            /// This plays the same role as discoveryCancellation for the endpoint search started by
            /// DetectEndpointButton_Click.
            /// </summary>
            public CancellationTokenSource endpointDetectionCancellation;

            /// <summary>
            /// This is set by SaveConnectionButton_Click just before closing, so the session that
            /// was just verified stays open.
            /// </summary>
            public bool preserveVerifiedSession;

            public Button detectEndpointButton;

            public Button discoverButton;

            public Button testButton;

            public Action<GrblNetworkDiscoveryProgress> discoveryProgressHandler;
            /// <summary>
            /// Any edit to the connection fields invalidates the verification and closes the
            /// session opened for it. ApplyDiscoveryResult sets suppressVerificationReset while it fills the fields
            /// itself.
            /// </summary>
            internal void InvalidateVerifiedConnection() { if (suppressVerificationReset) return; if (verifiedConnection != null) GrblConnectionSessionManager.CloseIfMatches(verifiedConnection.SessionKey); verifiedConnection = null; saveButton.IsEnabled = false; }
            /// <summary>
            /// Index 1 maps to WebSocket. Any other index, including -1 when nothing is selected,
            /// maps to TCP.
            /// </summary>
            internal GrblConnectionKind GetSelectedConnectionKind() { return kindBox.SelectedIndex == 1 ? GrblConnectionKind.WebSocket : GrblConnectionKind.Tcp; }
            /// <summary>
            /// The path and TLS fields apply only to WebSocket. The port is switched only when it
            /// still holds the other protocol's default: switching to WebSocket changes 23 to 81,
            /// and switching to TCP changes 81 to 23. Any custom port, such as 8080, is left as it
            /// is.
            /// </summary>
            internal void ApplyConnectionKindToFields(bool updateDefaultPort) { GrblConnectionKind kind = GetSelectedConnectionKind(); bool webSocket = kind == GrblConnectionKind.WebSocket; hostBox.IsEnabled = true; networkPortBox.IsEnabled = true; pathBox.IsEnabled = webSocket; tlsBox.IsEnabled = webSocket; if (updateDefaultPort && int.TryParse(networkPortBox.Text, out int port)) { if (webSocket && port == 23) networkPortBox.Text = Loc.T("81"); else if (kind == GrblConnectionKind.Tcp && port == 81) networkPortBox.Text = Loc.T("23"); } }
            /// <summary>
            /// The configuration starts from the saved machine settings, so values not edited in
            /// this dialog carry over. A blank path becomes "/". The port must parse as an
            /// invariant-culture integer from 1 to 65535 before Normalize runs, so "0" or "70000"
            /// fail with the port message. Otherwise the result and the error come from the
            /// normalised configuration.
            /// </summary>
            internal bool TryBuildNetworkConnection(out GrblConnectionConfiguration connection, out string error) { connection = owner._appConfig.Machine.BuildConnectionConfiguration(); connection.Kind = GetSelectedConnectionKind(); connection.NetworkHost = (hostBox.Text ?? string.Empty).Trim(); connection.WebSocketPath = string.IsNullOrWhiteSpace(pathBox.Text) ? "/" : pathBox.Text.Trim(); connection.WebSocketUseTls = tlsBox.IsChecked == true; if (!int.TryParse(networkPortBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535) { error = "La porta di rete deve essere compresa tra 1 e 65535."; return false; } connection.NetworkPort = port; connection.Normalize(); error = connection.ValidationError; return connection.IsConfigured; }
            /// <summary>
            /// The connection is normalised before its fields are copied, and the controller type
            /// is fixed to the GRBL family. The profile is then stored and written to disk, and the
            /// homing configuration, port list and job panel are refreshed.
            /// </summary>
            internal void SaveNetworkConnectionToMachine(GrblConnectionConfiguration connection) { connection.Normalize(); owner._appConfig.Machine.ConnectionKind = connection.Kind; owner._appConfig.Machine.NetworkHost = connection.NetworkHost; owner._appConfig.Machine.NetworkPort = connection.NetworkPort; owner._appConfig.Machine.WebSocketPath = connection.WebSocketPath; owner._appConfig.Machine.WebSocketUseTls = connection.WebSocketUseTls; owner._appConfig.Machine.ControllerType = "GRBL / grblHAL / ESP32"; owner._appConfig.Machine.Normalize(); owner.EnsureActiveMachineProfileStored(); owner.SaveAppConfigurationToDisk(); owner.AutomaticHomingConfigurationChanged(); owner.RefreshMainLaserPorts(false, true); owner.RefreshMainLaserJobPanel(); owner.UpdateStatus(Loc.T("Collegamento macchina aggiornato: ") + connection.DisplayName + "."); }
            /// <summary>
            /// The fields are filled with resets suppressed, and try/finally keeps the flag from
            /// staying set if an assignment throws. Verification is then cleared once, explicitly.
            /// Only a result with ControllerConfirmed that also passes TryBuildNetworkConnection enables saving. TLS is
            /// always unchecked for discovered results.
            /// </summary>
            internal void ApplyDiscoveryResult(GrblNetworkDiscoveryResult result) { suppressVerificationReset = true; try { kindBox.SelectedIndex = result.Kind == GrblConnectionKind.WebSocket ? 1 : 0; hostBox.Text = result.Host; networkPortBox.Text = result.Port.ToString(CultureInfo.InvariantCulture); pathBox.Text = string.IsNullOrWhiteSpace(result.WebSocketPath) ? "/" : result.WebSocketPath; tlsBox.IsChecked = false; ApplyConnectionKindToFields(updateDefaultPort: false); } finally { suppressVerificationReset = false; } verifiedConnection = null; saveButton.IsEnabled = false; if (result.ControllerConfirmed && TryBuildNetworkConnection(out GrblConnectionConfiguration connection, out _)) { verifiedConnection = connection; saveButton.IsEnabled = true; } status.Foreground = result.ControllerConfirmed ? Brushes.SeaGreen : Brushes.DarkOrange; status.Text = result.ControllerConfirmed ? Loc.F("Dynamic.125", $"Controller GRBL confermato su {result.Host}:{result.Port} ({result.ProtocolLabel}). Puoi salvare e usare il Wi-Fi.") : $"Selezionato {result.Host}:{result.Port}. {result.Evidence} Premi Prova collegamento per confermare."; }
            /// <summary>
            /// If the port text is not a valid port, the protocol's default is used instead. For
            /// example, "abc" with WebSocket selected gives 81, and with TCP selected gives 23. The
            /// path text is passed on as typed.
            /// </summary>
            internal GrblNetworkDiscoveryOptions BuildDiscoveryOptionsFromFields() { GrblConnectionKind kind = GetSelectedConnectionKind(); int preferredPort = int.TryParse(networkPortBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) && port >= 1 && port <= 65535 ? port : kind == GrblConnectionKind.WebSocket ? 81 : 23; return new GrblNetworkDiscoveryOptions { PreferredKind = kind, PreferredPort = preferredPort, PreferredWebSocketPath = pathBox.Text }; }
            /// <summary>
            /// Only a successful probe changes state here. On failure the method just returns
            /// false, and the caller shows the error and clears the verification.
            /// </summary>
            internal async Task<bool> TryVerifyGrblConnectionAsync(GrblConnectionConfiguration connection) { bool ready = IsRecognizableGrblResponse(await ProbeConfiguredGrblConnectionAsync(connection)); if (!ready) return false; verifiedConnection = connection; saveButton.IsEnabled = true; status.Foreground = Brushes.SeaGreen; status.Text = Loc.F("Dynamic.126", $"Collegamento riuscito: GRBL ha risposto su {connection.NetworkHost}:{connection.NetworkPort}. Ora puoi salvare e usare il Wi-Fi."); return true; }
            /// <summary>
            /// The search runs in two passes under one linked token capped at
            /// MaximumDiscoveryTimeout. The quick pass keeps only confirmed controllers. Their
            /// distinct host names, compared case-insensitively, become AdditionalIpv4Hosts for the
            /// full pass, and the first one is announced in the progress text. An empty result
            /// returns false after showing the failure text. A single result is applied directly.
            /// With several results the first is selected, and
            /// DiscoveredDevicesBox_SelectionChanged applies it. The linked source is disposed in
            /// every case.
            /// </summary>
            internal async Task<bool> ScanLocalNetworksForGrblAsync(CancellationToken cancellationToken) { CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); try { timeout.CancelAfter(GrblNetworkDiscoveryService.MaximumDiscoveryTimeout); GrblNetworkDiscoveryOptions options = BuildDiscoveryOptionsFromFields(); IReadOnlyList<GrblNetworkDiscoveryResult> confirmedBeforeEndpointSearch = await DiscoverGrblOnNetworkAsync(quickOnly: true, cancellationToken: timeout.Token, progress: ShowDiscoveryProgress); options.AdditionalIpv4Hosts = confirmedBeforeEndpointSearch.Select(result => result.Host).Where(host => !string.IsNullOrWhiteSpace(host)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); if (options.AdditionalIpv4Hosts.Count > 0) ShowDiscoveryProgress(new GrblNetworkDiscoveryProgress(0, 0, string.Concat("Controller GRBL trovato su ", options.AdditionalIpv4Hosts[0], ". Termino la scansione delle porte rimanenti…"))); IReadOnlyList<GrblNetworkDiscoveryResult> results = await DiscoverGrblOnNetworkAsync(options, timeout.Token, ShowDiscoveryProgress); if (results.Count == 0) { if (dialog.IsVisible) { status.Foreground = Brushes.IndianRed; status.Text = BuildNetworkDiscoveryFailureMessage(); } return false; } discoveredDevicesBox.ItemsSource = results; if (results.Count == 1) ApplyDiscoveryResult(results[0]); else { discoveredDevicesBox.SelectedIndex = 0; if (dialog.IsVisible) { status.Foreground = owner.FindResource("AccentBlueBrush") as Brush ?? Brushes.DodgerBlue; status.Text = Loc.F("Dynamic.127", $"Trovate {results.Count} possibili porte GRBL su {DescribeAutomaticGrblDiscoveryRange()}."); } } return true; } finally { timeout.Dispose(); } }
            /// <summary>
            /// Progress arriving after the dialog has closed is dropped rather than written to a
            /// hidden control.
            /// </summary>
            internal void ShowDiscoveryProgress(GrblNetworkDiscoveryProgress update) { if (dialog.IsVisible) { status.Foreground = owner.FindResource("SecondaryTextBrush") as Brush ?? Brushes.DimGray; status.Text = update.Message; } }
            /// <summary>
            /// The port is switched before verification is cleared. Changing the port text also
            /// raises NetworkPortBox_TextChanged, which clears verification as well.
            /// </summary>
            internal void KindBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { ApplyConnectionKindToFields(updateDefaultPort: true); InvalidateVerifiedConnection(); }
            /// <summary>
            /// Each of these field handlers only clears verification, so the edited connection must
            /// be tested again before it can be saved.
            /// </summary>
            internal void HostBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { InvalidateVerifiedConnection(); }
            internal void NetworkPortBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { InvalidateVerifiedConnection(); }
            internal void PathBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { InvalidateVerifiedConnection(); }
            internal void TlsBox_Checked(object sender, System.Windows.RoutedEventArgs e) { InvalidateVerifiedConnection(); }
            internal void TlsBox_Unchecked(object sender, System.Windows.RoutedEventArgs e) { InvalidateVerifiedConnection(); }
            /// <summary>
            /// Setting ItemsSource to null or clearing the selection gives no result, so nothing is
            /// applied in that case.
            /// </summary>
            internal void DiscoveredDevicesBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (discoveredDevicesBox.SelectedItem is GrblNetworkDiscoveryResult result) ApplyDiscoveryResult(result); }
            /// <summary>
            /// Both searches are cancelled, and any exception from Cancel is ignored, for example
            /// when the source has already been disposed. The verified session is closed unless
            /// Save set preserveVerifiedSession.
            /// </summary>
            internal void WifiDialog_Closed(object sender, System.EventArgs e) { try { discoveryCancellation?.Cancel(); } catch { } try { endpointDetectionCancellation?.Cancel(); } catch { } if (!preserveVerifiedSession && verifiedConnection != null) GrblConnectionSessionManager.CloseIfMatches(verifiedConnection.SessionKey); }
            internal void WifiCloseButton_Click(object sender, System.Windows.RoutedEventArgs e) { dialog.Close(); }
            /// <summary>
            /// The running searches are cancelled and the current session is closed. The machine
            /// then goes back to a serial connection, with the network fields reset to their
            /// defaults and an empty preferred port name. The settings are stored and refreshed as
            /// in SaveNetworkConnectionToMachine, and the dialog closes with DialogResult true.
            /// </summary>
            internal void UsbButton_Click(object sender, System.Windows.RoutedEventArgs e) { try { discoveryCancellation?.Cancel(); } catch { } try { endpointDetectionCancellation?.Cancel(); } catch { } owner.ResetMainFrameGuideLaserState(); GrblConnectionSessionManager.CloseCurrent(); owner._appConfig.Machine.ConnectionKind = GrblConnectionKind.Serial; owner._appConfig.Machine.NetworkHost = string.Empty; owner._appConfig.Machine.NetworkPort = 23; owner._appConfig.Machine.WebSocketPath = "/"; owner._appConfig.Machine.WebSocketUseTls = false; owner._appConfig.Machine.PreferredPortName = string.Empty; owner._appConfig.Machine.Normalize(); owner.EnsureActiveMachineProfileStored(); owner.SaveAppConfigurationToDisk(); owner.AutomaticHomingConfigurationChanged(); owner.RefreshMainLaserPorts(false, true); owner.RefreshMainLaserJobPanel(); owner.UpdateStatus(Loc.T("Collegamento USB automatico ripristinato. Vectorforge cercherà nuovamente la macchina sulle porte COM disponibili.")); dialog.DialogResult = true; dialog.Close(); }
            /// <summary>
            /// A second click only cancels the running search. Searches stop after 45 seconds. The
            /// ReferenceEquals check keeps a newer search's source from being cleared. Buttons are
            /// restored only while the dialog is visible. With a host typed only that host is
            /// probed; with none the local networks are scanned.
            /// </summary>
            internal async void DetectEndpointButton_Click(object sender, System.Windows.RoutedEventArgs e) { if (endpointDetectionCancellation != null) { try { endpointDetectionCancellation.Cancel(); } catch { } return; } owner.ResetMainFrameGuideLaserState(); GrblConnectionSessionManager.CloseCurrent(); CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(45)); endpointDetectionCancellation = cancellation; detectEndpointButton.Content = Loc.T("Annulla ricerca"); discoverButton.IsEnabled = false; testButton.IsEnabled = false; saveButton.IsEnabled = false; status.Foreground = (owner.FindResource("SecondaryTextBrush") as Brush) ?? Brushes.DimGray; status.Text = Loc.T("Ricerca automatica di protocollo e porta sull'indirizzo inserito…"); try { await (string.IsNullOrWhiteSpace(hostBox.Text) ? ScanLocalNetworksForGrblAsync(cancellation.Token) : DetectEndpointAsync(cancellation.Token)); } catch (OperationCanceledException) { if (dialog.IsVisible) { status.Foreground = (owner.FindResource("SecondaryTextBrush") as Brush) ?? Brushes.DimGray; status.Text = Loc.T("Ricerca della porta annullata."); } } catch (Exception ex) { if (dialog.IsVisible) { status.Foreground = Brushes.IndianRed; status.Text = Loc.T("Ricerca della porta non riuscita: ") + ex.Message; } } finally { if (ReferenceEquals(endpointDetectionCancellation, cancellation)) endpointDetectionCancellation = null; cancellation.Dispose(); if (dialog.IsVisible) { detectEndpointButton.Content = Loc.T("Trova porta"); discoverButton.IsEnabled = true; testButton.IsEnabled = true; saveButton.IsEnabled = verifiedConnection != null; } } }
            /// <summary>
            /// Unlike the endpoint search, this clears the device list and any verification before
            /// starting and leaves the current session open. It runs a single full pass bounded by
            /// MaximumDiscoveryTimeout. Results are handled as in ScanLocalNetworksForGrblAsync.
            /// The ReferenceEquals check and the restore of buttons while the dialog is visible
            /// work as in DetectEndpointButton_Click.
            /// </summary>
            internal async void DiscoverButton_Click(object sender, System.Windows.RoutedEventArgs e) { if (discoveryCancellation != null) { try { discoveryCancellation.Cancel(); } catch { } return; } CancellationTokenSource cancellation = new(GrblNetworkDiscoveryService.MaximumDiscoveryTimeout); discoveryCancellation = cancellation; discoverButton.Content = Loc.T("Annulla ricerca automatica"); testButton.IsEnabled = false; detectEndpointButton.IsEnabled = false; discoveredDevicesBox.ItemsSource = null; saveButton.IsEnabled = false; verifiedConnection = null; try { IReadOnlyList<GrblNetworkDiscoveryResult> results = await DiscoverGrblOnNetworkAsync(BuildDiscoveryOptionsFromFields(), cancellation.Token, ShowNetworkScanProgress); if (results.Count == 0) { if (dialog.IsVisible) { status.Foreground = Brushes.IndianRed; status.Text = BuildNetworkDiscoveryFailureMessage(); } return; } discoveredDevicesBox.ItemsSource = results; if (results.Count == 1) ApplyDiscoveryResult(results[0]); else { discoveredDevicesBox.SelectedIndex = 0; if (dialog.IsVisible) { status.Foreground = owner.FindResource("AccentBlueBrush") as Brush ?? Brushes.DodgerBlue; status.Text = Loc.F("Dynamic.127", $"Trovate {results.Count} possibili porte GRBL su {DescribeAutomaticGrblDiscoveryRange()}."); } } } catch (OperationCanceledException) { if (dialog.IsVisible) { status.Foreground = owner.FindResource("SecondaryTextBrush") as Brush ?? Brushes.DimGray; status.Text = "Scansione automatica annullata."; } } catch (Exception ex) { if (dialog.IsVisible) { status.Foreground = Brushes.IndianRed; status.Text = "Rilevamento non riuscito: " + ex.Message; } } finally { if (ReferenceEquals(discoveryCancellation, cancellation)) discoveryCancellation = null; cancellation.Dispose(); if (dialog.IsVisible) { discoverButton.Content = Loc.T("Trova automaticamente"); testButton.IsEnabled = true; detectEndpointButton.IsEnabled = true; saveButton.IsEnabled = verifiedConnection != null; } } }
            internal void ShowNetworkScanProgress(GrblNetworkDiscoveryProgress update) { if (dialog.IsVisible) { status.Foreground = owner.FindResource("SecondaryTextBrush") as Brush ?? Brushes.DimGray; status.Text = update.Message; } ; }
            /// <summary>
            /// All buttons are disabled while the test runs. The early return on a validation
            /// failure still passes through finally, which re-enables the buttons and sets Save
            /// from verifiedConnection. An exception clears the verification only while the dialog
            /// is still visible.
            /// </summary>
            internal async void TestConnectionButton_Click(object sender, System.Windows.RoutedEventArgs e) { const string checkingText = "Controllo collegamento GRBL…"; try { testButton.IsEnabled = false; detectEndpointButton.IsEnabled = false; discoverButton.IsEnabled = false; saveButton.IsEnabled = false; status.Foreground = owner.FindResource("AccentBlueBrush") as Brush ?? Brushes.DodgerBlue; status.Text = checkingText; if (!TryBuildNetworkConnection(out GrblConnectionConfiguration connection, out string validation)) { status.Foreground = Brushes.IndianRed; status.Text = validation; verifiedConnection = null; saveButton.IsEnabled = false; return; } if (!await TryVerifyGrblConnectionAsync(connection)) { status.Foreground = Brushes.IndianRed; status.Text = Loc.T("GRBL non ha risposto. Controlla porta, protocollo, alimentazione dell'ESP32 e che il PC sia nella stessa rete."); verifiedConnection = null; saveButton.IsEnabled = false; } } catch (Exception ex) { if (dialog.IsVisible) { status.Foreground = Brushes.IndianRed; status.Text = Loc.T("Test non riuscito: ") + ex.Message; verifiedConnection = null; saveButton.IsEnabled = false; } } finally { if (dialog.IsVisible) { testButton.IsEnabled = true; detectEndpointButton.IsEnabled = true; discoverButton.IsEnabled = true; saveButton.IsEnabled = verifiedConnection != null; } ; } }
            /// <summary>
            /// Saving requires a verified connection. preserveVerifiedSession is set before Close
            /// so that WifiDialog_Closed leaves the verified session open.
            /// </summary>
            internal void SaveConnectionButton_Click(object sender, System.Windows.RoutedEventArgs e) { if (verifiedConnection == null) { status.Text = Loc.T("Per sicurezza il Wi-Fi può essere salvato solo dopo una risposta GRBL valida. Premi Prova collegamento o Trova porta."); status.Foreground = Brushes.IndianRed; return; } preserveVerifiedSession = true; SaveNetworkConnectionToMachine(verifiedConnection); dialog.DialogResult = true; dialog.Close(); }
        }

        /// <summary>
        /// The Wi-Fi (TCP/WebSocket) connection dialog: fields start from the saved machine
        /// connection, and only a connection that answered as GRBL can be saved.
        /// </summary>
        private void ConnectWiFiCore()
        {
            // If the feature is not available, no dialog is built.
            if (!EnsureFeatureAvailable(Mitania.Licensing.ProductFeature.WifiConnection, "Collegamento Wi-Fi"))
                return;

            // The configuration is normalised first, so the fields below start from valid machine
            // values.
            _appConfig.Normalize();
            var machine = _appConfig.Machine;
            // The state object holds the controls and verification that all of the dialog's
            // handlers share.
            var state = new GrblNetworkDiscoveryWindow { owner = this };
            state.dialog = new Window
            {
                Title = Loc.T("Collegamento Wi-Fi"),
                Width = 560,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };
            StyleDialogWindow(state.dialog);
            // The item order must match GetSelectedConnectionKind and ApplyDiscoveryResult, where
            // index 1 is WebSocket.
            state.kindBox = new ComboBox { Items = { Loc.T("TCP / Telnet"), Loc.T("WebSocket") }, SelectedIndex = machine.ConnectionKind == GrblConnectionKind.WebSocket ? 1 : 0 };
            state.hostBox = new TextBox { Text = machine.NetworkHost };
            state.networkPortBox = new TextBox { Text = machine.NetworkPort.ToString(CultureInfo.InvariantCulture) };
            state.pathBox = new TextBox { Text = string.IsNullOrWhiteSpace(machine.WebSocketPath) ? "/" : machine.WebSocketPath };
            state.tlsBox = new CheckBox { Content = Loc.T("Connessione protetta (TLS)"), IsChecked = machine.WebSocketUseTls };
            state.discoveredDevicesBox = new ComboBox();
            state.status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Text = Loc.T("Inserisci l'indirizzo della macchina o cerca il controller nella rete locale.") };
            state.discoverButton = new Button { Content = Loc.T("Trova automaticamente"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
            state.detectEndpointButton = new Button { Content = Loc.T("Trova porta"), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
            state.testButton = new Button { Content = Loc.T("Prova collegamento"), Padding = new Thickness(10, 4, 10, 4) };
            // Save starts disabled, because nothing is verified yet. IsDefault lets Enter press
            // it, but only once it is enabled.
            state.saveButton = new Button { Content = Loc.T("Salva"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false, IsDefault = true };
            var usbButton = new Button { Content = Loc.T("Torna a USB"), Padding = new Thickness(10, 4, 10, 4) };
            // IsCancel lets Escape press Close, which ends in WifiDialog_Closed like any other
            // close.
            var closeButton = new Button { Content = Loc.T("Chiudi"), Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };

            var fields = new Grid();
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Each tuple becomes one grid row, with its caption in column 0 and its editor in
            // column 1. The TLS row has an empty caption.
            var rows = new (string Label, FrameworkElement Editor)[]
            {
                ("Protocollo", state.kindBox), ("Indirizzo IP o nome host", state.hostBox), ("Porta", state.networkPortBox),
                ("Percorso WebSocket", state.pathBox), (string.Empty, state.tlsBox), ("Dispositivi trovati", state.discoveredDevicesBox)
            };
            // Each row uses auto height, and each editor gets the same bottom margin so the rows
            // are evenly spaced.
            for (var row = 0; row < rows.Length; row++)
            {
                fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var caption = new TextBlock { Text = Loc.T(rows[row].Label), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 8) };
                rows[row].Editor.Margin = new Thickness(0, 0, 0, 8);
                Grid.SetRow(caption, row);
                Grid.SetRow(rows[row].Editor, row);
                Grid.SetColumn(rows[row].Editor, 1);
                fields.Children.Add(caption);
                fields.Children.Add(rows[row].Editor);
            }

            var searchButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            searchButtons.Children.Add(state.discoverButton);
            searchButtons.Children.Add(state.detectEndpointButton);
            searchButtons.Children.Add(state.testButton);
            // With LastChildFill off, the buttons keep their own width. Close is docked right
            // first and Save second, so Save sits just to the left of Close.
            var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
            DockPanel.SetDock(usbButton, Dock.Left);
            DockPanel.SetDock(closeButton, Dock.Right);
            DockPanel.SetDock(state.saveButton, Dock.Right);
            footer.Children.Add(usbButton);
            footer.Children.Add(closeButton);
            footer.Children.Add(state.saveButton);
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(fields);
            root.Children.Add(searchButtons);
            root.Children.Add(state.status);
            root.Children.Add(footer);
            state.dialog.Content = root;

            // The fields are filled before the handlers are attached, so opening the dialog does
            // not count as an edit.
            state.ApplyConnectionKindToFields(updateDefaultPort: false);
            state.kindBox.SelectionChanged += state.KindBox_SelectionChanged;
            state.hostBox.TextChanged += state.HostBox_TextChanged;
            state.networkPortBox.TextChanged += state.NetworkPortBox_TextChanged;
            state.pathBox.TextChanged += state.PathBox_TextChanged;
            state.tlsBox.Checked += state.TlsBox_Checked;
            state.tlsBox.Unchecked += state.TlsBox_Unchecked;
            state.discoveredDevicesBox.SelectionChanged += state.DiscoveredDevicesBox_SelectionChanged;
            state.dialog.Closed += state.WifiDialog_Closed;
            closeButton.Click += state.WifiCloseButton_Click;
            usbButton.Click += state.UsbButton_Click;
            state.detectEndpointButton.Click += state.DetectEndpointButton_Click;
            state.discoverButton.Click += state.DiscoverButton_Click;
            state.testButton.Click += state.TestConnectionButton_Click;
            state.saveButton.Click += state.SaveConnectionButton_Click;
            // ShowDialog blocks until the dialog closes.
            state.dialog.ShowDialog();
        }

        /// <summary>
        /// One automatic search of the local networks. The quick pass keeps only the controllers
        /// that confirmed as GRBL; the full pass returns every open endpoint, confirmed ones first.
        /// Progress is posted back to the calling (UI) thread.
        /// </summary>
        private static async Task<IReadOnlyList<GrblNetworkDiscoveryResult>> DiscoverGrblOnNetworkAsync(GrblNetworkDiscoveryOptions? options = null, CancellationToken cancellationToken = default, Action<GrblNetworkDiscoveryProgress>? progress = null, bool quickOnly = false)
        {
            // Null options fall back to defaults. When a callback is given, it is wrapped in
            // Progress, which posts to the context captured when it is built.
            var results = await GrblNetworkDiscoveryService.DiscoverAsync(options ?? new GrblNetworkDiscoveryOptions(), progress == null ? null : new Progress<GrblNetworkDiscoveryProgress>(progress), cancellationToken);
            return quickOnly ? results.Where(result => result.ControllerConfirmed).ToList() : results;
        }

        /// <summary>
        /// The local IPv4 networks the automatic search covers, each limited to the /24 around this
        /// machine's address as the search limits them, e.g. "192.168.1.0/24".
        /// </summary>
        private static string DescribeAutomaticGrblDiscoveryRange()
        {
            // Only interfaces that are up and not loopback are used, and only their non-loopback
            // IPv4 unicast addresses.
            var networks = NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Where(unicast => unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(unicast.Address))
                .Select(unicast =>
                {
                    // The prefix is clamped to the range 24–30. For example, a /16 address is
                    // shown as its /24, and a /32 is shown as /30.
                    var prefix = Math.Clamp(unicast.PrefixLength, 24, 30);
                    var bytes = unicast.Address.GetAddressBytes();
                    var network = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]) & (uint.MaxValue << (32 - prefix));
                    return $"{network >> 24}.{(network >> 16) & 255}.{(network >> 8) & 255}.{network & 255}/{prefix}";
                })
                .Distinct()
                .ToList();
            // Distinct merges addresses that share a network. When no network remains, a localised
            // placeholder is returned instead of an empty string.
            return networks.Count == 0 ? Loc.T("nessuna rete locale attiva") : string.Join(", ", networks);
        }

        /// <summary>
        /// The failure text names the same ranges that DescribeAutomaticGrblDiscoveryRange reports
        /// at the time of the call.
        /// </summary>
        private static string BuildNetworkDiscoveryFailureMessage() =>
            Loc.F("Nessun controller GRBL trovato su {0}. Verifica che PC e controller siano nella stessa rete e che il firmware esponga TCP/Telnet o WebSocket, oppure inserisci l'indirizzo e premi Trova porta.", DescribeAutomaticGrblDiscoveryRange());

        /// <summary>
        /// A GRBL status report (&lt;...&gt;) or the GRBL banner.
        /// </summary>
        private static bool IsRecognizableGrblResponse(string reply) =>
            !string.IsNullOrWhiteSpace(reply) && ((reply.Contains('<') && reply.Contains('>')) || reply.Contains("Grbl", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Opens (or reuses) the session for the connection and asks for a status report. The reply
        /// text comes back, empty when nothing answered within six seconds. A session that answered
        /// as GRBL stays open and verified; one that did not is closed on release.
        /// </summary>
        private static async Task<string> ProbeConfiguredGrblConnectionAsync(GrblConnectionConfiguration connection)
        {
            // One six-second budget covers both acquiring the session and reading the reply.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            // The lease is disposed when the method returns, after it has been marked either
            // verified or invalidated.
            using var lease = await GrblConnectionSessionManager.AcquireAsync(connection, timeout.Token);
            var port = lease.Connection;
            var reply = string.Empty;
            // A newline is sent before the realtime '?' byte, which asks GRBL for a status report.
            port.Write("\n");
            port.WriteRealtime((byte)'?');
            // The port is polled every 50 ms, and the text is accumulated until it is recognisable
            // or the budget runs out. For example, a reply of "<Idle|…>" ends the loop on the
            // first read that contains both angle brackets.
            while (!timeout.IsCancellationRequested && !IsRecognizableGrblResponse(reply))
            {
                // The delay itself is not cancellable, so the timeout ends the loop through its
                // condition rather than by throwing.
                await Task.Delay(50, CancellationToken.None);
                reply += port.ReadExisting();
            }

            if (IsRecognizableGrblResponse(reply))
                GrblConnectionSessionManager.MarkControllerVerified(port);
            else
                lease.Invalidate();
            // The reply is returned even when it was not recognised, and callers test it again
            // with IsRecognizableGrblResponse.
            return reply;
        }
    }
}
