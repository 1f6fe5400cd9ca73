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
        [System.Runtime.CompilerServices.CompilerGenerated]
        private sealed class afp
        {
            public bool suppressVerificationReset;

            public GrblConnectionConfiguration verifiedConnection;

            public Button saveButton;

            public ComboBox kindBox;

            public TextBox hostBox;

            public TextBox networkPortBox;

            public TextBox pathBox;

            public CheckBox tlsBox;

            public MainWindow lcj;

            public TextBlock status;

            public Window dialog;

            public ComboBox discoveredDevicesBox;

            public CancellationTokenSource discoveryCancellation;

            public CancellationTokenSource endpointDetectionCancellation;

            public bool preserveVerifiedSession;

            public Button detectEndpointButton;

            public Button discoverButton;

            public Button testButton;

            public Action<GrblNetworkDiscoveryProgress> lck;
            /// <summary>
            /// Any edit to the connection fields invalidates the verification and closes the
            /// session opened for it. lcq sets suppressVerificationReset while it fills the fields
            /// itself.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lcl() { if (suppressVerificationReset) return; if (verifiedConnection != null) GrblConnectionSessionManager.CloseIfMatches(verifiedConnection.SessionKey); verifiedConnection = null; saveButton.IsEnabled = false; }
            /// <summary>
            /// Index 1 means WebSocket. Any other index, including -1 with no selection, means TCP.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal GrblConnectionKind lcm() { return kindBox.SelectedIndex == 1 ? GrblConnectionKind.WebSocket : GrblConnectionKind.Tcp; }
            /// <summary>
            /// A port is swapped only when it still holds the other kind's default (23 for TCP, 81
            /// for WebSocket), so a custom port is kept. Path and TLS apply to WebSocket only.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lcn(bool updateDefaultPort) { GrblConnectionKind kind = lcm(); bool webSocket = kind == GrblConnectionKind.WebSocket; hostBox.IsEnabled = true; networkPortBox.IsEnabled = true; pathBox.IsEnabled = webSocket; tlsBox.IsEnabled = webSocket; if (updateDefaultPort && int.TryParse(networkPortBox.Text, out int port)) { if (webSocket && port == 23) networkPortBox.Text = Loc.T("81"); else if (kind == GrblConnectionKind.Tcp && port == 81) networkPortBox.Text = Loc.T("23"); } }
            /// <summary>
            /// The port must parse with invariant culture and lie in 1..65535; otherwise the method
            /// returns false with connection already assigned. A blank path becomes "/". The result
            /// is IsConfigured after Normalize.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal bool lco(out GrblConnectionConfiguration connection, out string error) { connection = lcj._appConfig.Machine.BuildConnectionConfiguration(); connection.Kind = lcm(); connection.NetworkHost = (hostBox.Text ?? string.Empty).Trim(); connection.WebSocketPath = string.IsNullOrWhiteSpace(pathBox.Text) ? "/" : pathBox.Text.Trim(); connection.WebSocketUseTls = tlsBox.IsChecked == true; if (!int.TryParse(networkPortBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535) { error = "La porta di rete deve essere compresa tra 1 e 65535."; return false; } connection.NetworkPort = port; connection.Normalize(); error = connection.ValidationError; return connection.IsConfigured; }
            /// <summary>
            /// The config is normalized and saved to disk before the machine ports and job panel
            /// are refreshed, so the refresh reads the new settings.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lcp(GrblConnectionConfiguration connection) { connection.Normalize(); lcj._appConfig.Machine.ConnectionKind = connection.Kind; lcj._appConfig.Machine.NetworkHost = connection.NetworkHost; lcj._appConfig.Machine.NetworkPort = connection.NetworkPort; lcj._appConfig.Machine.WebSocketPath = connection.WebSocketPath; lcj._appConfig.Machine.WebSocketUseTls = connection.WebSocketUseTls; lcj._appConfig.Machine.ControllerType = "GRBL / grblHAL / ESP32"; lcj._appConfig.Machine.Normalize(); lcj.EnsureActiveMachineProfileStored(); lcj.SaveAppConfigurationToDisk(); lcj.AutomaticHomingConfigurationChanged(); lcj.RefreshMainLaserPorts(false, true); lcj.RefreshMainLaserJobPanel(); lcj.UpdateStatus(Loc.T("Collegamento macchina aggiornato: ") + connection.DisplayName + "."); }
            /// <summary>
            /// The fields are filled with resets suppressed, and try/finally keeps the flag from
            /// staying set if an assignment throws. Verification is then cleared once, explicitly.
            /// Only a result with ControllerConfirmed that also passes lco enables saving. TLS is
            /// always unchecked for discovered results.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lcq(GrblNetworkDiscoveryResult result) { suppressVerificationReset = true; try { kindBox.SelectedIndex = result.Kind == GrblConnectionKind.WebSocket ? 1 : 0; hostBox.Text = result.Host; networkPortBox.Text = result.Port.ToString(CultureInfo.InvariantCulture); pathBox.Text = string.IsNullOrWhiteSpace(result.WebSocketPath) ? "/" : result.WebSocketPath; tlsBox.IsChecked = false; lcn(updateDefaultPort: false); } finally { suppressVerificationReset = false; } verifiedConnection = null; saveButton.IsEnabled = false; if (result.ControllerConfirmed && lco(out GrblConnectionConfiguration connection, out _)) { verifiedConnection = connection; saveButton.IsEnabled = true; } status.Foreground = result.ControllerConfirmed ? Brushes.SeaGreen : Brushes.DarkOrange; status.Text = result.ControllerConfirmed ? Loc.F("Dynamic.125", $"Controller GRBL confermato su {result.Host}:{result.Port} ({result.ProtocolLabel}). Puoi salvare e usare il Wi-Fi.") : $"Selezionato {result.Host}:{result.Port}. {result.Evidence} Premi Prova collegamento per confermare."; }
            /// <summary>
            /// An invalid or out-of-range port falls back to 81 for WebSocket and 23 for TCP.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal GrblNetworkDiscoveryOptions lcr() { GrblConnectionKind kind = lcm(); int preferredPort = int.TryParse(networkPortBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) && port >= 1 && port <= 65535 ? port : kind == GrblConnectionKind.WebSocket ? 81 : 23; return new GrblNetworkDiscoveryOptions { PreferredKind = kind, PreferredPort = preferredPort, PreferredWebSocketPath = pathBox.Text }; }
            /// <summary>
            /// This marks the connection verified only when the probe reply is recognized as GRBL.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal async Task<bool> lcs(GrblConnectionConfiguration connection) { bool ready = IsRecognizableGrblResponse(await ProbeConfiguredGrblConnectionAsync(connection)); if (!ready) return false; verifiedConnection = connection; saveButton.IsEnabled = true; status.Foreground = Brushes.SeaGreen; status.Text = Loc.F("Dynamic.126", $"Collegamento riuscito: GRBL ha risposto su {connection.NetworkHost}:{connection.NetworkPort}. Ora puoi salvare e usare il Wi-Fi."); return true; }
            /// <summary>
            /// This runs two passes under one linked timeout. The quick pass finds hosts, which are
            /// passed to the full pass as AdditionalIpv4Hosts, de-duplicated case-insensitively.
            /// Cancelling the caller's token also stops both passes.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal async Task<bool> lct(CancellationToken cancellationToken) { CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); try { timeout.CancelAfter(GrblNetworkDiscoveryService.MaximumDiscoveryTimeout); GrblNetworkDiscoveryOptions options = lcr(); IReadOnlyList<GrblNetworkDiscoveryResult> confirmedBeforeEndpointSearch = await DiscoverGrblOnNetworkAsync(quickOnly: true, cancellationToken: timeout.Token, progress: lcu); options.AdditionalIpv4Hosts = confirmedBeforeEndpointSearch.Select(result => result.Host).Where(host => !string.IsNullOrWhiteSpace(host)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); if (options.AdditionalIpv4Hosts.Count > 0) lcu(new GrblNetworkDiscoveryProgress(0, 0, string.Concat("Controller GRBL trovato su ", options.AdditionalIpv4Hosts[0], ". Termino la scansione delle porte rimanenti…"))); IReadOnlyList<GrblNetworkDiscoveryResult> results = await DiscoverGrblOnNetworkAsync(options, timeout.Token, lcu); if (results.Count == 0) { if (dialog.IsVisible) { status.Foreground = Brushes.IndianRed; status.Text = BuildNetworkDiscoveryFailureMessage(); } return false; } discoveredDevicesBox.ItemsSource = results; if (results.Count == 1) lcq(results[0]); else { discoveredDevicesBox.SelectedIndex = 0; if (dialog.IsVisible) { status.Foreground = lcj.FindResource("AccentBlueBrush") as Brush ?? Brushes.DodgerBlue; status.Text = Loc.F("Dynamic.127", $"Trovate {results.Count} possibili porte GRBL su {DescribeAutomaticGrblDiscoveryRange()}."); } } return true; } finally { timeout.Dispose(); } }
            /// <summary>
            /// Progress can arrive after the dialog closes, so the status is written only while it
            /// is visible.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lcu(GrblNetworkDiscoveryProgress update) { if (dialog.IsVisible) { status.Foreground = lcj.FindResource("SecondaryTextBrush") as Brush ?? Brushes.DimGray; status.Text = update.Message; } }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lcv(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { lcn(updateDefaultPort: true); lcl(); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lcw(object sender, System.Windows.Controls.TextChangedEventArgs e) { lcl(); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lcx(object sender, System.Windows.Controls.TextChangedEventArgs e) { lcl(); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lcy(object sender, System.Windows.Controls.TextChangedEventArgs e) { lcl(); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lcz(object sender, System.Windows.RoutedEventArgs e) { lcl(); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lda(object sender, System.Windows.RoutedEventArgs e) { lcl(); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void ldb(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (discoveredDevicesBox.SelectedItem is GrblNetworkDiscoveryResult result) lcq(result); }
            /// <summary>
            /// Cancel can throw, for example on an already disposed source, so failures are ignored
            /// to let closing continue. The verified session is closed unless it was just saved.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void ldc(object sender, System.EventArgs e) { try { discoveryCancellation?.Cancel(); } catch { } try { endpointDetectionCancellation?.Cancel(); } catch { } if (!preserveVerifiedSession && verifiedConnection != null) GrblConnectionSessionManager.CloseIfMatches(verifiedConnection.SessionKey); }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void ldd(object sender, System.Windows.RoutedEventArgs e) { dialog.Close(); }
            /// <summary>
            /// This switches back to USB. Searches are cancelled and the current session is closed
            /// before the network settings are reset to serial defaults (empty host, port 23, path
            /// "/", no TLS) and saved.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void lde(object sender, System.Windows.RoutedEventArgs e) { try { discoveryCancellation?.Cancel(); } catch { } try { endpointDetectionCancellation?.Cancel(); } catch { } lcj.ResetMainFrameGuideLaserState(); GrblConnectionSessionManager.CloseCurrent(); lcj._appConfig.Machine.ConnectionKind = GrblConnectionKind.Serial; lcj._appConfig.Machine.NetworkHost = string.Empty; lcj._appConfig.Machine.NetworkPort = 23; lcj._appConfig.Machine.WebSocketPath = "/"; lcj._appConfig.Machine.WebSocketUseTls = false; lcj._appConfig.Machine.PreferredPortName = string.Empty; lcj._appConfig.Machine.Normalize(); lcj.EnsureActiveMachineProfileStored(); lcj.SaveAppConfigurationToDisk(); lcj.AutomaticHomingConfigurationChanged(); lcj.RefreshMainLaserPorts(false, true); lcj.RefreshMainLaserJobPanel(); lcj.UpdateStatus(Loc.T("Collegamento USB automatico ripristinato. Vectorforge cercherà nuovamente la macchina sulle porte COM disponibili.")); dialog.DialogResult = true; dialog.Close(); }
            /// <summary>
            /// A second click only cancels the running search. Searches stop after 45 seconds. The
            /// ReferenceEquals check keeps a newer search's source from being cleared. Buttons are
            /// restored only while the dialog is visible.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal async void ldf(object sender, System.Windows.RoutedEventArgs e) { if (endpointDetectionCancellation != null) { try { endpointDetectionCancellation.Cancel(); } catch { } return; } lcj.ResetMainFrameGuideLaserState(); GrblConnectionSessionManager.CloseCurrent(); CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(45)); endpointDetectionCancellation = cancellation; detectEndpointButton.Content = Loc.T("Annulla ricerca"); discoverButton.IsEnabled = false; testButton.IsEnabled = false; saveButton.IsEnabled = false; status.Foreground = (lcj.FindResource("SecondaryTextBrush") as Brush) ?? Brushes.DimGray; status.Text = Loc.T("Ricerca automatica di protocollo e porta sull'indirizzo inserito…"); try { await lct(cancellation.Token); } catch (OperationCanceledException) { if (dialog.IsVisible) { status.Foreground = (lcj.FindResource("SecondaryTextBrush") as Brush) ?? Brushes.DimGray; status.Text = Loc.T("Ricerca della porta annullata."); } } catch (Exception ex) { if (dialog.IsVisible) { status.Foreground = Brushes.IndianRed; status.Text = Loc.T("Ricerca della porta non riuscita: ") + ex.Message; } } finally { if (ReferenceEquals(endpointDetectionCancellation, cancellation)) endpointDetectionCancellation = null; cancellation.Dispose(); if (dialog.IsVisible) { detectEndpointButton.Content = Loc.T("Trova porta"); discoverButton.IsEnabled = true; testButton.IsEnabled = true; saveButton.IsEnabled = verifiedConnection != null; } } }
            /// <summary>
            /// Old results and the verification are cleared before scanning, so Save stays disabled
            /// until something is confirmed again.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal async void ldg(object sender, System.Windows.RoutedEventArgs e) { if (discoveryCancellation != null) { try { discoveryCancellation.Cancel(); } catch { } return; } CancellationTokenSource cancellation = new(GrblNetworkDiscoveryService.MaximumDiscoveryTimeout); discoveryCancellation = cancellation; discoverButton.Content = Loc.T("Annulla ricerca automatica"); testButton.IsEnabled = false; detectEndpointButton.IsEnabled = false; discoveredDevicesBox.ItemsSource = null; saveButton.IsEnabled = false; verifiedConnection = null; try { IReadOnlyList<GrblNetworkDiscoveryResult> results = await DiscoverGrblOnNetworkAsync(lcr(), cancellation.Token, ldh); if (results.Count == 0) { if (dialog.IsVisible) { status.Foreground = Brushes.IndianRed; status.Text = BuildNetworkDiscoveryFailureMessage(); } return; } discoveredDevicesBox.ItemsSource = results; if (results.Count == 1) lcq(results[0]); else { discoveredDevicesBox.SelectedIndex = 0; if (dialog.IsVisible) { status.Foreground = lcj.FindResource("AccentBlueBrush") as Brush ?? Brushes.DodgerBlue; status.Text = Loc.F("Dynamic.127", $"Trovate {results.Count} possibili porte GRBL su {DescribeAutomaticGrblDiscoveryRange()}."); } } } catch (OperationCanceledException) { if (dialog.IsVisible) { status.Foreground = lcj.FindResource("SecondaryTextBrush") as Brush ?? Brushes.DimGray; status.Text = "Scansione automatica annullata."; } } catch (Exception ex) { if (dialog.IsVisible) { status.Foreground = Brushes.IndianRed; status.Text = "Rilevamento non riuscito: " + ex.Message; } } finally { if (ReferenceEquals(discoveryCancellation, cancellation)) discoveryCancellation = null; cancellation.Dispose(); if (dialog.IsVisible) { discoverButton.Content = Loc.T("Trova automaticamente"); testButton.IsEnabled = true; detectEndpointButton.IsEnabled = true; saveButton.IsEnabled = verifiedConnection != null; } } }
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void ldh(GrblNetworkDiscoveryProgress update) { if (dialog.IsVisible) { status.Foreground = lcj.FindResource("SecondaryTextBrush") as Brush ?? Brushes.DimGray; status.Text = update.Message; } ; }
            /// <summary>
            /// Save is re-enabled only if verifiedConnection survived the test. Validation and
            /// probe failures both clear it.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal async void ldi(object sender, System.Windows.RoutedEventArgs e) { const string checkingText = "Controllo collegamento GRBL…"; try { testButton.IsEnabled = false; detectEndpointButton.IsEnabled = false; discoverButton.IsEnabled = false; saveButton.IsEnabled = false; status.Foreground = lcj.FindResource("AccentBlueBrush") as Brush ?? Brushes.DodgerBlue; status.Text = checkingText; if (!lco(out GrblConnectionConfiguration connection, out string validation)) { status.Foreground = Brushes.IndianRed; status.Text = validation; verifiedConnection = null; saveButton.IsEnabled = false; return; } if (!await lcs(connection)) { status.Foreground = Brushes.IndianRed; status.Text = Loc.T("GRBL non ha risposto. Controlla porta, protocollo, alimentazione dell'ESP32 e che il PC sia nella stessa rete."); verifiedConnection = null; saveButton.IsEnabled = false; } } catch (Exception ex) { if (dialog.IsVisible) { status.Foreground = Brushes.IndianRed; status.Text = Loc.T("Test non riuscito: ") + ex.Message; verifiedConnection = null; saveButton.IsEnabled = false; } } finally { if (dialog.IsVisible) { testButton.IsEnabled = true; detectEndpointButton.IsEnabled = true; discoverButton.IsEnabled = true; saveButton.IsEnabled = verifiedConnection != null; } ; } }
            /// <summary>
            /// Saving requires a verified connection. preserveVerifiedSession is set before Close
            /// so that ldc leaves the verified session open.
            /// </summary>
            [System.Runtime.CompilerServices.CompilerGenerated]
            internal void ldj(object sender, System.Windows.RoutedEventArgs e) { if (verifiedConnection == null) { status.Text = Loc.T("Per sicurezza il Wi-Fi può essere salvato solo dopo una risposta GRBL valida. Premi Prova collegamento o Trova porta."); status.Foreground = Brushes.IndianRed; return; } preserveVerifiedSession = true; lcp(verifiedConnection); dialog.DialogResult = true; dialog.Close(); }
        }
    }
}
