/*
 * Three dialog helpers of the main window live here. The network discovery window scans for a GRBL
 * controller or probes one typed host, then fills the connection fields from the result. Save is
 * enabled only when a verified connection exists. The pinned-measurement dialog builds label and
 * number rows on a grid, then on Apply parses them, edits the measurement with an undo snapshot,
 * and rolls back if anything is invalid. The Christmas-house generator keeps its wall accessories
 * and chimney flag in a shared UI state, sizes new accessories from the current settings, and
 * redraws a preview that is clamped to those settings.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private sealed partial class GrblNetworkDiscoveryWindow
        {
            /// <summary>
            /// The same button starts and cancels a scan: while a scan is running, a second call
            /// only cancels it and returns. When the running call's await throws
            /// OperationCanceledException, its catch and finally blocks restore the UI. Every
            /// exception is caught inside, so none escapes this async void method.
            /// </summary>
            private async void DiscoverAsync()
            {
                GrblNetworkDiscoveryOptions options;
                IProgress<GrblNetworkDiscoveryProgress> progress;

                // A non-null discoveryCancellation means a scan is in flight.
                if (discoveryCancellation != null)
                {
                    discoveryCancellation.Cancel();
                    return;
                }

                // The guide laser state is reset and any open controller session is closed before
                // probing starts.
                owner.ResetMainFrameGuideLaserState();
                GrblConnectionSessionManager.CloseCurrent();

                // The source is disposed when the method exits, after the finally block has
                // cleared the field that points to it.
                using var cancellation = new CancellationTokenSource();
                discoveryCancellation = cancellation;
                // While scanning, the other actions and the device list are disabled, and the list
                // shows a single placeholder item.
                discoverButton.Content = Loc.T("Annulla ricerca");
                detectEndpointButton.IsEnabled = false;
                testButton.IsEnabled = false;
                saveButton.IsEnabled = false;
                discoveredDevicesBox.IsEnabled = false;
                discoveredDevicesBox.ItemsSource = new[] { "Ricerca in corso…" };
                discoveredDevicesBox.SelectedIndex = 0;
                status.Foreground = owner.FindResource("SecondaryTextBrush") as Brush ?? Brushes.DimGray;
                status.Text = Loc.T("Ricerca annunci grblHAL e dispositivi presenti nelle reti locali…");

                // An unparsable port box falls back to 81 for WebSocket and 23 otherwise. For
                // example, the text "abc" with WebSocket selected gives 81, while the text "8080"
                // gives 8080 whatever the kind.
                options = new GrblNetworkDiscoveryOptions
                {
                    PreferredKind = GetSelectedConnectionKind(),
                    PreferredPort = int.TryParse(networkPortBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port)
                        ? port
                        : GetSelectedConnectionKind() == GrblConnectionKind.WebSocket ? 81 : 23,
                    PreferredWebSocketPath = pathBox.Text
                };
                // Progress is created on the UI thread, so the progress callbacks are
                // posted back to it and can touch controls.
                progress = new Progress<GrblNetworkDiscoveryProgress>(ShowDiscoveryProgress);

                try
                {
                    // The first entry of the results is taken as the preferred device.
                    var results = await GrblNetworkDiscoveryService.DiscoverAsync(options, progress, cancellation.Token);
                    // With no results, the list keeps a disabled placeholder and the method
                    // returns. The finally block still re-enables the buttons.
                    if (results.Count == 0)
                    {
                        discoveredDevicesBox.ItemsSource = new[] { "Nessun controller rilevato" };
                        discoveredDevicesBox.SelectedIndex = 0;
                        status.Foreground = Brushes.DarkOrange;
                        status.Text = Loc.T("Nessun controller GRBL di rete rilevato. Verifica che PC e controller siano raggiungibili sulla stessa rete e che il firmware esponga TCP/Telnet o WebSocket.");
                        return;
                    }

                    // The first result is selected both in the list and in the connection fields
                    // through ApplyDiscoveryResult.
                    var selected = results[0];
                    discoveredDevicesBox.ItemsSource = results;
                    discoveredDevicesBox.IsEnabled = true;
                    discoveredDevicesBox.SelectedItem = selected;
                    ApplyDiscoveryResult(selected);
                    // The colour and wording depend on whether at least one result was confirmed
                    // as a controller. If none was, the user is told to run the connection test.
                    var confirmedCount = results.Count(result => result.ControllerConfirmed);
                    status.Foreground = confirmedCount > 0 ? Brushes.SeaGreen : Brushes.DarkOrange;
                    status.Text = confirmedCount > 0
                        ? Loc.F("Dynamic.125", $"Controller GRBL confermato su {selected.Host}:{selected.Port} ({selected.ProtocolLabel}). Puoi salvare e usare il Wi-Fi.")
                        : $"Impostato automaticamente {selected.Host}:{selected.Port} ({selected.ProtocolLabel}). Premi Prova collegamento per confermare.";
                }
                catch (OperationCanceledException)
                {
                    // The window may have been closed during the await, so its controls are only
                    // updated while it is still visible.
                    if (dialog.IsVisible)
                    {
                        status.Foreground = owner.FindResource("SecondaryTextBrush") as Brush ?? Brushes.DimGray;
                        status.Text = Loc.T("Ricerca annullata.");
                    }
                }
                catch (Exception exception)
                {
                    if (dialog.IsVisible)
                    {
                        status.Foreground = Brushes.IndianRed;
                        status.Text = Loc.T("Ricerca non riuscita: ") + exception.Message;
                    }
                }
                finally
                {
                    // The field is cleared only if it still refers to this run's source, so a
                    // source stored by another run is left untouched.
                    if (ReferenceEquals(discoveryCancellation, cancellation))
                        discoveryCancellation = null;
                    if (dialog.IsVisible)
                    {
                        discoverButton.Content = Loc.T("Cerca controller");
                        detectEndpointButton.IsEnabled = true;
                        testButton.IsEnabled = true;
                        // Save depends on verifiedConnection. A scan never sets it here, so Save
                        // stays as it was before the scan.
                        saveButton.IsEnabled = verifiedConnection != null;
                    }
                }
            }

            /// <summary>
            /// The method probes one host and returns true only if the service answers as GRBL, a
            /// connection can be built, and the final verification succeeds. Each failing step
            /// writes its own status and returns false. Cancellation is not caught here, so it
            /// reaches the caller.
            /// </summary>
            private async Task<bool> DetectEndpointAsync(CancellationToken cancellationToken)
            {
                // A null text becomes empty, and surrounding spaces are trimmed before the blank
                // check.
                var host = (hostBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(host))
                {
                    status.Foreground = Brushes.IndianRed;
                    status.Text = Loc.T("Inserisci prima l'indirizzo IP o il nome host della macchina.");
                    return false;
                }

                // The Progress is created on the UI thread, so ShowDiscoveryProgress runs there.
                var progress = new Progress<GrblNetworkDiscoveryProgress>(ShowDiscoveryProgress);

                var result = await GrblNetworkDiscoveryService.DetectHostAsync(host, GetSelectedConnectionKind(), progress, cancellationToken);
                if (result == null)
                {
                    status.Foreground = Brushes.IndianRed;
                    status.Text = Loc.T("Nessun servizio GRBL trovato sull'indirizzo inserito. Verifica che PC e macchina siano nella stessa rete e che il controller sia acceso.");
                    return false;
                }

                ApplyDiscoveryResult(result);
                // An open port that did not answer as GRBL still fills the fields, but it clears
                // any earlier verified connection so nothing can be saved.
                if (!result.ControllerConfirmed)
                {
                    verifiedConnection = null;
                    saveButton.IsEnabled = false;
                    status.Foreground = Brushes.DarkOrange;
                    status.Text = Loc.F("Dynamic.127", $"È aperto un servizio su {result.Host}:{result.Port}, ma non ha risposto come GRBL. La configurazione non verrà memorizzata.");
                    return false;
                }

                // If building the connection fails, the error text it returns is shown as is.
                if (!TryBuildNetworkConnection(out var connection, out var connectionError))
                {
                    verifiedConnection = null;
                    saveButton.IsEnabled = false;
                    status.Foreground = Brushes.IndianRed;
                    status.Text = connectionError;
                    return false;
                }

                // Save stays disabled before the final check, and this method never sets
                // verifiedConnection itself.
                verifiedConnection = null;
                saveButton.IsEnabled = false;
                status.Foreground = owner.FindResource("SecondaryTextBrush") as Brush ?? Brushes.DimGray;
                status.Text = Loc.F("Dynamic.128", $"Porta individuata: {result.Host}:{result.Port} ({result.ProtocolLabel}). Verifica finale GRBL…");

                if (await TryVerifyGrblConnectionAsync(connection))
                    return true;

                status.Foreground = Brushes.DarkOrange;
                status.Text = Loc.F("Dynamic.129", $"La porta {result.Port} accetta la connessione, ma Vectorforge non riceve uno stato GRBL valido. La configurazione non è stata salvata.");
                return false;
            }
        }

        /// <summary>
        /// The caller fills the fields and grid, wires the buttons, and shows the window. Apply
        /// closes the dialog only after the new values pass parsing and validation.
        /// </summary>
        private sealed class PinnedMeasurementPropertiesDialog
        {
            public Grid root;
            /// <summary>
            /// This is the index of the next grid row to fill. AddNumberRow uses it and then
            /// advances it.
            /// </summary>
            public int row;
            public Window dialog;
            public TextBox startXBox;
            public TextBox startYBox;
            public TextBox endXBox;
            public TextBox endYBox;
            public TextBox labelOffsetXBox;
            public TextBox labelOffsetYBox;
            public PinnedMeasurementAnnotation measurement;
            public MainWindow owner;
            /// <summary>
            /// These two boxes are used only for angle measurements and may be null for other
            /// kinds.
            /// </summary>
            public TextBox secondEndXBox;
            public TextBox secondEndYBox;

            /// <summary>
            /// Each call appends an auto-height row, puts the caption in column 0 and the box in
            /// column 1, and returns the box so the caller can keep it. The value is shown with at
            /// most three decimals in the invariant culture: 12.34567 becomes "12.346" and 5.0
            /// becomes "5".
            /// </summary>
            internal TextBox AddNumberRow(string label, double value)
            {
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var caption = new TextBlock
                {
                    Text = Loc.T(label),
                    Foreground = new SolidColorBrush(Color.FromRgb(205, 214, 226)),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 10, 8),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(caption, row);
                Grid.SetColumn(caption, 0);
                root.Children.Add(caption);

                var box = new TextBox
                {
                    Text = value.ToString("0.###", CultureInfo.InvariantCulture),
                    Margin = new Thickness(0, 0, 0, 8),
                    MinWidth = 120,
                    ToolTip = Loc.T("Valore in millimetri. Puoi usare punto o virgola."),
                    HorizontalContentAlignment = HorizontalAlignment.Right
                };
                // All text is selected on focus, so typing replaces the value instead of appending
                // to it.
                box.GotKeyboardFocus += (_, _) => box.SelectAll();
                Grid.SetRow(box, row);
                Grid.SetColumn(box, 1);
                root.Children.Add(box);
                row++;
                return box;
            }

            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                // Setting DialogResult closes a window opened with ShowDialog and returns false to
                // the caller.
                dialog.DialogResult = false;
            }

            internal void OnApplyClick(object sender, RoutedEventArgs e)
            {
                // All six common fields are parsed before anything changes, so a bad entry leaves
                // the measurement untouched.
                if (!TryParseDoubleInvariant(startXBox.Text, out var startX)
                    || !TryParseDoubleInvariant(startYBox.Text, out var startY)
                    || !TryParseDoubleInvariant(endXBox.Text, out var endX)
                    || !TryParseDoubleInvariant(endYBox.Text, out var endY)
                    || !TryParseDoubleInvariant(labelOffsetXBox.Text, out var labelOffsetX)
                    || !TryParseDoubleInvariant(labelOffsetYBox.Text, out var labelOffsetY))
                {
                    LocalizedMessageBox.Show(dialog, "Inserisci valori numerici validi.", "Proprietà quota", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // These values are snapshotted so that the later failure paths can put the
                // measurement back exactly as it was.
                var previousStart = measurement.Start;
                var previousEnd = measurement.End;
                var previousSecondEnd = measurement.AngleSecondEnd;
                var previousLabelOffsetX = measurement.LabelOffsetX;
                var previousLabelOffsetY = measurement.LabelOffsetY;

                // The undo state is saved before the first write, so undo returns to the values
                // from before this edit.
                owner.SaveStateForUndo("ShowPinnedMeasurementPropertiesDialog");
                measurement.Start = new Point(startX, startY);
                measurement.End = new Point(endX, endY);
                measurement.LabelOffsetX = labelOffsetX;
                measurement.LabelOffsetY = labelOffsetY;

                // The second arm is parsed only for angle measurements. At this point the other
                // fields are already written, which is why its failure path restores them.
                if (measurement.Kind == PinnedMeasurementKind.Angle)
                {
                    if (secondEndXBox == null
                        || secondEndYBox == null
                        || !TryParseDoubleInvariant(secondEndXBox.Text, out var secondEndX)
                        || !TryParseDoubleInvariant(secondEndYBox.Text, out var secondEndY))
                    {
                        LocalizedMessageBox.Show(dialog, "Inserisci valori validi per il secondo braccio della quota angolare.", "Proprietà quota", MessageBoxButton.OK, MessageBoxImage.Warning);
                        measurement.Start = previousStart;
                        measurement.End = previousEnd;
                        measurement.AngleSecondEnd = previousSecondEnd;
                        measurement.LabelOffsetX = previousLabelOffsetX;
                        measurement.LabelOffsetY = previousLabelOffsetY;
                        return;
                    }

                    measurement.AngleSecondEnd = new Point(secondEndX, secondEndY);
                }

                // Validity is checked on the already-updated object. On failure every field is
                // restored before the warning is shown.
                if (!IsPinnedMeasurementValid(measurement))
                {
                    measurement.Start = previousStart;
                    measurement.End = previousEnd;
                    measurement.AngleSecondEnd = previousSecondEnd;
                    measurement.LabelOffsetX = previousLabelOffsetX;
                    measurement.LabelOffsetY = previousLabelOffsetY;
                    LocalizedMessageBox.Show(dialog, "La quota non è valida: i punti sono troppo vicini.", "Proprietà quota", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only an accepted edit redraws, refreshes the properties panel, reports the
                // measurement index, and closes the dialog with true.
                owner.RedrawPinnedMeasurements();
                owner.UpdateQuotePropertiesPanel();
                owner.UpdateStatus(Loc.F("Status.076", $"Quote CAD: proprietà quota #{measurement.Index} aggiornate."));
                dialog.DialogResult = true;
            }
        }

        private sealed partial class ChristmasHouseGeneratorWindow
        {
            /// <summary>
            /// This holds the accessory list, the selected accessory id, and the chimney flag that
            /// the preview and editor read.
            /// </summary>
            public ChristmasHouseGeneratorUiState uiState;
            public TextBox widthBox;
            public TextBox depthBox;
            public TextBox wallHeightBox;
            public TextBox roofHeightBox;
            public TextBox thicknessBox;
            public TextBox kerfBox;
            public TextBox toleranceBox;
            public TextBox gapBox;
            public CheckBox decorationsCheck;
            public ComboBox doorStyleBox;
            public ComboBox windowStyleBox;
            public TextBox windowCountBox;
            public TextBox doorWidthBox;
            public TextBox doorHeightBox;
            public TextBox windowWidthBox;
            public TextBox windowHeightBox;
            /// <summary>
            /// This is true only while RefreshSelectionEditor writes the selection fields.
            /// </summary>
            public bool synchronizingSelectedFields;
            public ComboBox selectedFaceCombo;
            public TextBox selectedWidthBox;
            public TextBox selectedHeightBox;
            public Button deleteSelectedButton;
            public TextBlock selectedLabel;
            /// <summary>
            /// This is set while a preview refresh is waiting on the dispatcher, so repeated
            /// requests are merged into one.
            /// </summary>
            public bool previewRefreshQueued;
            public Canvas previewCanvas;
            public TextBlock statusText;
            public Button createButton;
            public bool hasProjection;
            public ChristmasHousePreviewProjection lastProjection;
            public Window dialog;
            public ComboBox targetFaceCombo;
            public Slider chimneyPositionSlider;
            public Guid? draggingAccessoryId;
            public Guid? resizingAccessoryId;
            public double resizeAnchorXmm;
            public double resizeAnchorYmm;
            public double resizeInitialWidth;
            public double resizeInitialHeight;
            public bool rotatingPreview;
            public Point lastPointer;
            public Grid root;
            public ScrollViewer controlsScroll;
            public Border previewBorder;
            public Grid bottomGrid;
            public MainWindow owner;
            public CheckBox centerCheck;

            /// <summary>
            /// The result is null when nothing is selected or when the selected id is no longer in
            /// the list.
            /// </summary>
            internal ChristmasHouseAccessoryPlacement GetSelectedAccessory()
            {
                if (!uiState.SelectedAccessoryId.HasValue)
                    return null;
                return uiState.Accessories.FirstOrDefault(item => item.Id == uiState.SelectedAccessoryId.Value);
            }

            internal bool TryReadSettings(out ChristmasHouseSettings settings, out string error)
            {
                return TryReadChristmasHouseSettings(widthBox, depthBox, wallHeightBox, roofHeightBox, thicknessBox, kerfBox, toleranceBox, gapBox, decorationsCheck, doorStyleBox, windowStyleBox, windowCountBox, doorWidthBox, doorHeightBox, windowWidthBox, windowHeightBox, out settings, out error);
            }

            internal void RefreshSelectionEditor()
            {
                // The flag is raised around the writes, and the finally block lowers it even if a
                // write throws.
                synchronizingSelectedFields = true;
                try
                {
                    var selected = GetSelectedAccessory();
                    var hasSelection = selected != null;
                    selectedFaceCombo.IsEnabled = hasSelection;
                    selectedWidthBox.IsEnabled = hasSelection;
                    selectedHeightBox.IsEnabled = hasSelection;
                    deleteSelectedButton.IsEnabled = hasSelection;
                    // With no selection, the editor is disabled and shows zero sizes.
                    if (selected == null)
                    {
                        selectedLabel.Text = Loc.T("Nessun elemento selezionato");
                        selectedWidthBox.Text = Loc.T("0");
                        selectedHeightBox.Text = Loc.T("0");
                        return;
                    }

                    selectedLabel.Text = selected.Label;
                    selectedFaceCombo.SelectedItem = selected.Face;
                    selectedWidthBox.Text = Fmt(selected.Width);
                    selectedHeightBox.Text = Fmt(selected.Height);
                }
                finally
                {
                    synchronizingSelectedFields = false;
                }
            }

            /// <summary>
            /// The queued flag is cleared first so that calls made during or after this refresh can
            /// queue a new one. Invalid settings clear the canvas, disable Create, and drop the
            /// stored projection.
            /// </summary>
            internal void RefreshPreview()
            {
                previewRefreshQueued = false;
                if (!TryReadSettings(out var settings, out var error))
                {
                    previewCanvas.Children.Clear();
                    statusText.Foreground = Brushes.OrangeRed;
                    statusText.Text = error ?? Loc.K("House.CheckMeasures");
                    createButton.IsEnabled = false;
                    hasProjection = false;
                    return;
                }

                // Every accessory is clamped against the current settings on each refresh, so
                // changing the measurements adjusts existing elements too.
                foreach (var accessory in uiState.Accessories)
                    ClampChristmasHouseAccessory(accessory, settings);

                statusText.Foreground = new SolidColorBrush(Color.FromRgb(155, 210, 255));
                statusText.Text = Loc.F("Dynamic.081", $"7 pannelli · {uiState.Accessories.Count} elementi parete{(uiState.IncludeChimney ? " · comignolo 3D" : string.Empty)} · fronte {Fmt(settings.Width)} × {Fmt(settings.TotalFrontHeight)} mm");
                createButton.IsEnabled = true;
                // The returned projection is kept together with hasProjection for later use of the
                // drawn preview.
                lastProjection = DrawChristmasHouseAssemblyPreview(previewCanvas, settings, uiState);
                hasProjection = true;
            }

            /// <summary>
            /// Any number of calls before the dispatcher runs produce a single RefreshPreview at
            /// Render priority.
            /// </summary>
            internal void QueuePreviewRefresh()
            {
                if (previewRefreshQueued)
                    return;
                previewRefreshQueued = true;
                dialog.Dispatcher.BeginInvoke(new Action(RefreshPreview), DispatcherPriority.Render);
            }

            /// <summary>
            /// Sizes depend on kind and current settings. For a door with a face 100 mm wide,
            /// thickness 3, and wall height 80, width = clamp(22, 15, 45) = 22 and height =
            /// clamp(40, 24, 65.6) = 40. The margin is max(0.8, 1.05) = 1.05, so centerY = 1 − (20
            /// + 1.05) / 80 ≈ 0.737. That formula puts the door's lower edge one margin away from
            /// the CenterY = 1 edge.
            /// </summary>
            internal void AddAccessory(string kind, string style)
            {
                if (!TryReadSettings(out var settings, out var error))
                {
                    statusText.Foreground = Brushes.OrangeRed;
                    statusText.Text = error ?? Loc.K("House.FixMeasures");
                    return;
                }

                // If the target combo holds no string, the accessory goes on "Fronte".
                var face = targetFaceCombo.SelectedItem as string ?? "Fronte";
                var faceWidth = GetChristmasHouseAccessoryFaceWidth(face, settings);
                double width, height, centerY;
                if (kind == "Porta")
                {
                    width = Math.Clamp(faceWidth * 0.22, Math.Max(12d, settings.Thickness * 5d), faceWidth * 0.45);
                    height = Math.Clamp(settings.WallHeight * 0.5, Math.Max(24d, settings.Thickness * 8d), settings.WallHeight * 0.82);
                    var bottomMargin = Math.Max(0.8, settings.Thickness * 0.35);
                    // Math.Max keeps the divisor at least 1, so a wall height of zero cannot cause
                    // a division by zero.
                    centerY = 1d - (height * 0.5 + bottomMargin) / Math.Max(1d, settings.WallHeight);
                }
                else if (kind == "Finestra")
                {
                    // With the same 100 mm face and thickness 3, a window gets width = clamp(16,
                    // 12, 34) = 16 and a fixed centerY of 0.42.
                    width = Math.Clamp(faceWidth * 0.16, Math.Max(10d, settings.Thickness * 4d), faceWidth * 0.34);
                    height = Math.Clamp(settings.WallHeight * 0.22, Math.Max(10d, settings.Thickness * 4d), settings.WallHeight * 0.36);
                    centerY = 0.42;
                }
                else
                {
                    // Any kind other than "Porta" or "Finestra" gets a square sized at 12% of the
                    // face width, kept between 8 and 24. A 100 mm face gives 12, and a 300 mm face
                    // gives 24.
                    height = width = Math.Clamp(faceWidth * 0.12, 8d, 24d);
                    centerY = 0.2;
                }

                var placement = new ChristmasHouseAccessoryPlacement
                {
                    Kind = kind,
                    Style = style,
                    Face = face,
                    Width = width,
                    Height = height,
                    CenterX = 0.5,
                    CenterY = centerY
                };
                // The new element is clamped before it is added, then it becomes the selection.
                // The editor and the preview are refreshed at once rather than queued.
                ClampChristmasHouseAccessory(placement, settings);
                uiState.Accessories.Add(placement);
                uiState.SelectedAccessoryId = placement.Id;
                RefreshSelectionEditor();
                RefreshPreview();
            }

            /// <summary>
            /// Each add handler passes a fixed kind and style pair. AddAccessory compares the kind
            /// text literally, so these strings must match its checks.
            /// </summary>
            internal void OnAddArchDoor(object senderObj, RoutedEventArgs args)
            {
                AddAccessory("Porta", "Arco");
            }

            internal void OnAddRectangularDoor(object senderObj, RoutedEventArgs args)
            {
                AddAccessory("Porta", "Rettangolare");
            }

            internal void OnAddDoubleDoor(object senderObj, RoutedEventArgs args)
            {
                AddAccessory("Porta", "Doppia porta");
            }

            internal void OnAddCrossWindow(object senderObj, RoutedEventArgs args)
            {
                AddAccessory("Finestra", "Croce");
            }

            internal void OnAddRectangularWindow(object senderObj, RoutedEventArgs args)
            {
                AddAccessory("Finestra", "Rettangolare");
            }

            internal void OnAddArchWindow(object senderObj, RoutedEventArgs args)
            {
                AddAccessory("Finestra", "Arco");
            }

            internal void OnAddRoundWindow(object senderObj, RoutedEventArgs args)
            {
                AddAccessory("Finestra", "Tonda");
            }

            internal void OnAddStar(object senderObj, RoutedEventArgs args)
            {
                AddAccessory("Ornamento", "Stella");
            }

            internal void OnAddHeart(object senderObj, RoutedEventArgs args)
            {
                AddAccessory("Ornamento", "Cuore");
            }

            internal void OnAddSnowflake(object senderObj, RoutedEventArgs args)
            {
                AddAccessory("Ornamento", "Fiocco neve");
            }

            /// <summary>
            /// Adding or removing the chimney only flips the flag, which the preview and the status
            /// text read on the next refresh.
            /// </summary>
            internal void OnAddChimney(object senderObj, RoutedEventArgs args)
            {
                uiState.IncludeChimney = true;
                RefreshPreview();
            }

            internal void OnRemoveChimney(object senderObj, RoutedEventArgs args)
            {
                uiState.IncludeChimney = false;
                RefreshPreview();
            }
        }
    }
}
