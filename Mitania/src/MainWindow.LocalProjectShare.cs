/*
 * Shares projects between PCs on a local network over TCP: a File menu entry, a dialog to send or
 * to toggle receiving, and both sides of a simple length-prefixed protocol. OnInitialized hooks
 * Loaded, which adds the menu entry when the feature is available, and Closed, which stops the
 * receiver. Switching editions adds or removes the entry, and removing it also stops receiving.
 * Three fields hold the receiver state (listener, cancellation source, task), and a non-null
 * listener is what "receiving" means everywhere. Projects are read and written to disk on a
 * background task, then handed to the UI thread through Dispatcher.BeginInvoke.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Mitania.Licensing;
using Mitania.Localization;
using System.Collections;

namespace Mitania
{
    public partial class MainWindow
    {
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Tying shutdown to Closed means a listener started from the dialog stops when the
            // window closes.
            Loaded += MainWindow_LocalProjectShareLoaded;
            Closed += MainWindow_LocalProjectShareClosed;
        }

        private void MainWindow_LocalProjectShareLoaded(object? sender, RoutedEventArgs e)
        {
            if (IsProFeatureAvailable(ProductFeature.LocalProjectShare))
            {
                InjectLocalProjectShareMenuItem();
            }
        }

        private void MainWindow_LocalProjectShareClosed(object? sender, EventArgs e)
        {
            StopLocalProjectShareReceiver();
        }

        /// <summary>
        /// Cancels the receive loop and closes the listener; safe when nothing is listening.
        /// </summary>
        private void StopLocalProjectShareReceiver()
        {
            // Cancellation is requested before the listener stops. The accept loop then sees
            // IsCancellationRequested when AcceptTcpClientAsync fails, so it returns quietly
            // instead of reporting an error. An ObjectDisposedException from an already disposed
            // source is swallowed.
            try { _localProjectShareReceiverCts?.Cancel(); } catch (ObjectDisposedException) { }
            _localProjectShareListener?.Stop();
            _localProjectShareReceiverCts?.Dispose();
            _localProjectShareReceiverCts = null;
            _localProjectShareListener = null;
            // The task is not awaited, and only the reference is dropped. The loop ends by itself
            // once it sees the cancellation.
            _localProjectShareListenerTask = null;
        }

        /// <summary>
        /// Sends the open project to another Vectorforge on the local network, and turns on or off
        /// the receiving of projects on this PC (port LocalProjectShareDefaultPort).
        /// </summary>
        private void ShowLocalProjectShareDialog()
        {
            var shareDialog = new Window
            {
                Title = Loc.T("Condivisione locale progetto"),
                Owner = this,
                Width = 460,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            StyleDialogWindow(shareDialog);
            // Non-loopback IPv4 addresses are listed so the user can type one on the other PC.
            // When there are none, the machine name is shown instead.
            var addresses = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName())
                .Where(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(address))
                .Select(address => address.ToString())
                .ToList();
            var receiveText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            var receiveButton = new Button { Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
            var folderButton = new Button { Content = Loc.T("Apri cartella ricevuti"), Padding = new Thickness(10, 4, 10, 4) };
            // The listener field is read on each call, so the label reflects the real state after
            // each toggle, including a start that threw.
            void RefreshReceiveState()
            {
                var listening = _localProjectShareListener != null;
                receiveButton.Content = Loc.T(listening ? "Smetti di ricevere" : "Ricevi progetti");
                receiveText.Text = listening
                    ? Loc.F("In ascolto su {0}, porta {1}.", addresses.Count == 0 ? Environment.MachineName : string.Join(", ", addresses), LocalProjectShareDefaultPort)
                    : Loc.T("La ricezione è spenta.");
            }

            receiveButton.Click += (_, _) =>
            {
                if (_localProjectShareListener != null)
                    StopLocalProjectShareReceiver();
                else
                    StartLocalProjectShareReceiver();
                RefreshReceiveState();
            };
            folderButton.Click += (_, _) => OpenLocalProjectShareReceivedFolder();
            RefreshReceiveState();

            var hostBox = new TextBox { Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 4, 0, 8) };
            var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            var sendButton = new Button { Content = Loc.T("Invia progetto"), Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Left, IsDefault = true };
            // The button stays disabled while sending, so sends cannot overlap. Any failure,
            // including the 60-second timeout, ends up in the status text, and the finally block
            // always enables the button again.
            sendButton.Click += async (_, _) =>
            {
                var host = hostBox.Text.Trim();
                if (host.Length == 0)
                {
                    statusText.Text = Loc.T("Inserisci l'indirizzo del PC che riceve.");
                    return;
                }

                sendButton.IsEnabled = false;
                statusText.Text = Loc.T("Invio in corso…");
                try
                {
                    await SendLocalProjectAsync(host, LocalProjectShareDefaultPort);
                    statusText.Text = Loc.F("Progetto inviato a {0}.", host);
                }
                catch (Exception ex)
                {
                    statusText.Text = Loc.T("Invio non riuscito: ") + ex.Message;
                }
                finally
                {
                    sendButton.IsEnabled = true;
                }
            };

            var receiveButtons = new StackPanel { Orientation = Orientation.Horizontal };
            receiveButtons.Children.Add(receiveButton);
            receiveButtons.Children.Add(folderButton);
            var closeButton = new Button { Content = Loc.T("Chiudi"), Padding = new Thickness(14, 4, 14, 4), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true, Margin = new Thickness(0, 14, 0, 0) };
            closeButton.Click += (_, _) => shareDialog.Close();
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(new TextBlock { Text = Loc.T("Ricevi"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            root.Children.Add(receiveText);
            root.Children.Add(receiveButtons);
            root.Children.Add(new TextBlock { Text = Loc.T("Invia al PC con indirizzo"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 0) });
            root.Children.Add(hostBox);
            root.Children.Add(sendButton);
            root.Children.Add(statusText);
            root.Children.Add(closeButton);
            shareDialog.Content = root;
            // The dialog is modal, so the owner window waits until it is closed.
            shareDialog.ShowDialog();
        }

        /// <summary>
        /// One project per connection: the magic text, the header as length-prefixed JSON, then
        /// the project bytes; the receiver answers one byte, 1 when the project was stored.
        /// </summary>
        private async System.Threading.Tasks.Task SendLocalProjectAsync(string host, int port)
        {
            // The size limit is checked before any connection is opened.
            var bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(CreateWorkspaceProjectData()));
            if (bytes.LongLength > LocalProjectShareMaxBytes)
                throw new InvalidOperationException(Loc.T("Il progetto supera la dimensione massima condivisibile."));
            var name = string.IsNullOrWhiteSpace(_currentProjectFilePath) ? "Progetto_Mitania" : System.IO.Path.GetFileNameWithoutExtension(_currentProjectFilePath);
            var header = new LocalProjectShareHeader
            {
                FileName = SanitizeLocalProjectShareFileName(name) + ".lfproj",
                BytesLength = bytes.LongLength,
                SenderMachineName = Environment.MachineName,
                CreatedAtUtc = DateTimeOffset.UtcNow
            };
            var headerBytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(header));
            // One 60-second token covers the connect, every write and the reply read together, not
            // each step separately.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
            using var client = new System.Net.Sockets.TcpClient();
            await client.ConnectAsync(host, port, timeout.Token);
            var stream = client.GetStream();
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(LocalProjectShareMagic), timeout.Token);
            // The 4-byte header length uses BitConverter's machine byte order, which matches the
            // receiver's BitConverter.ToInt32.
            await stream.WriteAsync(BitConverter.GetBytes(headerBytes.Length), timeout.Token);
            await stream.WriteAsync(headerBytes, timeout.Token);
            await stream.WriteAsync(bytes, timeout.Token);
            var reply = new byte[1];
            // A closed connection (0 bytes read) and any reply byte other than 1 are both reported
            // as a refusal.
            if (await stream.ReadAsync(reply, timeout.Token) != 1 || reply[0] != 1)
                throw new System.IO.IOException(Loc.T("Il PC di destinazione non ha accettato il progetto."));
        }

        private void StartLocalProjectShareReceiver()
        {
            // If the port is already in use, Start throws before any field is set, so the state
            // stays "not listening".
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, LocalProjectShareDefaultPort);
            listener.Start();
            var cancellation = new System.Threading.CancellationTokenSource();
            _localProjectShareListener = listener;
            _localProjectShareReceiverCts = cancellation;
            _localProjectShareListenerTask = System.Threading.Tasks.Task.Run(async () =>
            {
                // Connections are handled one at a time. The next accept waits until the current
                // project has been received and written, or has failed.
                while (!cancellation.IsCancellationRequested)
                {
                    System.Net.Sockets.TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync(cancellation.Token);
                    }
                    catch (Exception) when (cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    // Each client is disposed after its single project, matching the
                    // one-project-per-connection protocol.
                    using (client)
                    {
                        try
                        {
                            var received = await ReceiveLocalProjectAsync(client.GetStream(), cancellation.Token);
                            var state = new ProjectReceiveState { header = received.Header, tempPath = received.Path, errorState = new ProjectReceiveErrorState { owner = this } };
                            // The background task does not touch the UI. The received header and
                            // path are queued to the dispatcher without waiting.
                            _ = Dispatcher.BeginInvoke(new Action(state.HandleReceivedProject));
                        }
                        catch (Exception ex) when (!cancellation.IsCancellationRequested)
                        {
                            var errorState = new ProjectReceiveErrorState { ex = ex, owner = this };
                            _ = Dispatcher.BeginInvoke(new Func<MessageBoxResult>(errorState.ShowReceiveError));
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Reads one project as SendLocalProjectAsync writes it into the received-projects folder,
        /// under the sender's file name made safe and unique, and confirms it to the sender.
        /// </summary>
        private static async System.Threading.Tasks.Task<(LocalProjectShareHeader Header, string Path)> ReceiveLocalProjectAsync(System.IO.Stream stream, System.Threading.CancellationToken cancellationToken)
        {
            async System.Threading.Tasks.Task<byte[]> ReadExactly(int count)
            {
                var buffer = new byte[count];
                // ReadExactlyAsync throws if the stream ends early, so a truncated transfer fails
                // instead of returning a short buffer.
                await stream.ReadExactlyAsync(buffer, cancellationToken);
                return buffer;
            }

            var magic = System.Text.Encoding.ASCII.GetBytes(LocalProjectShareMagic);
            // The magic text is checked first, so other traffic is rejected before any length is
            // trusted.
            if (!(await ReadExactly(magic.Length)).AsSpan().SequenceEqual(magic))
                throw new System.IO.InvalidDataException(Loc.T("Il mittente non è una condivisione progetto di Vectorforge."));
            var headerLength = BitConverter.ToInt32(await ReadExactly(4));
            // The header length must be between 1 and 65536 bytes. This check runs before the
            // header buffer is allocated.
            if (headerLength <= 0 || headerLength > 64 * 1024)
                throw new System.IO.InvalidDataException(Loc.T("Intestazione del progetto non valida."));
            var header = System.Text.Json.JsonSerializer.Deserialize<LocalProjectShareHeader>(await ReadExactly(headerLength))
                ?? throw new System.IO.InvalidDataException(Loc.T("Intestazione del progetto non valida."));
            // The declared project size is validated against the same maximum the sender uses,
            // before the project buffer is allocated.
            if (header.BytesLength <= 0 || header.BytesLength > LocalProjectShareMaxBytes)
                throw new System.IO.InvalidDataException(Loc.T("Il progetto supera la dimensione massima condivisibile."));
            var bytes = await ReadExactly((int)header.BytesLength);
            var folder = GetLocalProjectShareReceivedFolder();
            System.IO.Directory.CreateDirectory(folder);
            // GetFileNameWithoutExtension removes any directory part and extension from the
            // sender's name, and the name is then sanitized. The stored file always ends in
            // .lfproj.
            var fileName = SanitizeLocalProjectShareFileName(System.IO.Path.GetFileNameWithoutExtension(header.FileName)) + ".lfproj";
            var path = GetNonConflictingPath(System.IO.Path.Combine(folder, fileName));
            await System.IO.File.WriteAllBytesAsync(path, bytes, cancellationToken);
            // The acknowledgement byte is sent only after the file has been written. Any earlier
            // failure closes the connection without it, and the sender treats that as a refusal.
            await stream.WriteAsync(new byte[] { 1 }, cancellationToken);
            return (header, path);
        }

        private void InjectLocalProjectShareMenuItem()
        {
            // Repeated calls, such as Loaded followed by an edition change, add the entry only
            // once. The Tag scan also catches an entry already in the menu while the flag is
            // false.
            if (_localProjectShareMenuInjected) return;

            var fileMenu = FindMenuItemByHeader(this, "File");
            // Without a File menu nothing is injected and the flag stays false, so a later call
            // tries again.
            if (fileMenu is null) return;

            foreach (var item in fileMenu.Items)
            {
                if (item is MenuItem existing &&
                    string.Equals(existing.Tag as string, "MitaniaLocalProjectShare", StringComparison.Ordinal))
                {
                    _localProjectShareMenuInjected = true;
                    return;
                }
            }

            var menuItem = new MenuItem
            {
                Header = Loc.T("Condividi progetto in rete locale..."),
                Tag = "MitaniaLocalProjectShare",
                ToolTip = Loc.T("Invia o riceve il progetto aperto tra due PC Mitania sulla stessa rete locale."),
                Style = TryFindResource("ModernMenuItemStyle") as Style
            };
            menuItem.Click += OpenLocalProjectShareDialog_Click;

            // The entry goes right after "Salva con nome" and is followed by its own separator.
            // Both references are kept so they can be removed later.
            int insertIndex = FindFileMenuInsertIndex(fileMenu);
            var separator = new Separator { Style = TryFindResource("ModernMenuSeparatorStyle") as Style };

            fileMenu.Items.Insert(insertIndex, menuItem);
            fileMenu.Items.Insert(insertIndex + 1, separator);

            _localProjectShareMenuItem = menuItem;
            _localProjectShareMenuSeparator = separator;
            _localProjectShareMenuInjected = true;
        }

        /// <summary>
        /// Removal uses the stored references and resets the flag so the entry can be injected
        /// again. It also stops the receiver, so losing the feature ends listening.
        /// </summary>
        private void RemoveLocalProjectShareMenuItem()
        {
            var fileMenu = FindMenuItemByHeader(this, "File");
            if (fileMenu is not null)
            {
                if (_localProjectShareMenuItem is not null)
                {
                    fileMenu.Items.Remove(_localProjectShareMenuItem);
                }

                if (_localProjectShareMenuSeparator is not null)
                {
                    fileMenu.Items.Remove(_localProjectShareMenuSeparator);
                }
            }

            _localProjectShareMenuItem = null;
            _localProjectShareMenuSeparator = null;
            _localProjectShareMenuInjected = false;
            StopLocalProjectShareReceiver();
        }

        private void ApplyLocalProjectShareEditionVisibility(bool showPro)
        {
            if (showPro)
            {
                InjectLocalProjectShareMenuItem();
            }
            else
            {
                RemoveLocalProjectShareMenuItem();
            }
        }

        private static int FindFileMenuInsertIndex(MenuItem fileMenu)
        {
            for (int i = 0; i < fileMenu.Items.Count; i++)
            {
                if (fileMenu.Items[i] is MenuItem existing)
                {
                    string header = GetCanonicalMenuHeader(existing);
                    // Matching uses the canonical Italian header, so the entry is found whatever
                    // the UI language is.
                    if (header.IndexOf("Salva con nome", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return i + 1;
                    }
                }
            }

            // Fallback when "Salva con nome" is not found: position 8, or the end of a shorter
            // menu.
            return Math.Min(fileMenu.Items.Count, 8);
        }

        /// <summary>
        /// An item with a localization source key yields its Italian text. Otherwise its Tag
        /// string, then its header text, then an empty string. This lets lookups by Italian names
        /// work in any UI language.
        /// </summary>
        private static string GetCanonicalMenuHeader(MenuItem menuItem)
        {
            string sourceKey = Mitania.Localization.LocalizationMetadata.GetSourceKey(menuItem);
            return string.IsNullOrWhiteSpace(sourceKey)
                ? (menuItem.Tag as string ?? menuItem.Header?.ToString() ?? string.Empty)
                : Mitania.Localization.LocalizationService.GetItalian(sourceKey);
        }

        /// <summary>
        /// Depth-first search over items and logical children that returns the first match.
        /// Children that are not menu items are searched as well, so menus nested in panels are
        /// found.
        /// </summary>
        private static MenuItem? FindMenuItemByHeader(DependencyObject root, string header)
        {
            foreach (object child in EnumerateLogicalChildren(root))
            {
                if (child is not MenuItem menuItem)
                {
                    if (child is DependencyObject dependencyChild)
                    {
                        var found = FindMenuItemByHeader(dependencyChild, header);
                        if (found is not null)
                        {
                            return found;
                        }
                    }
                    continue;
                }
                if (string.Equals(GetCanonicalMenuHeader(menuItem), header, StringComparison.OrdinalIgnoreCase))
                {
                    return menuItem;
                }

                var nested = FindMenuItemByHeader(menuItem, header);
                if (nested is not null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// Items of an ItemsControl come first, then logical children. The same object can appear
        /// in both and be visited twice, which the first-match search tolerates.
        /// </summary>
        private static IEnumerable<object> EnumerateLogicalChildren(DependencyObject root)
        {
            if (root is ItemsControl items)
            {
                foreach (object item in items.Items)
                {
                    if (item is not null) yield return item;
                }
            }

            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is not null) yield return child;
            }
        }

        private void OpenLocalProjectShareDialog_Click(object sender, RoutedEventArgs e)
        {
            // Availability is checked again at click time, so the dialog does not open when the
            // feature is unavailable, even if the entry is still in the menu.
            if (!EnsureFeatureAvailable(ProductFeature.LocalProjectShare, "Condivisione locale progetto")) return;
            ShowLocalProjectShareDialog();
        }
    }
}
