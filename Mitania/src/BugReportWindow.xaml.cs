/*
 * Runs a window where the user writes a bug report, attaches up to three images and one optional
 * video, sends it through the license manager, and browses reports sent earlier. On load it fills
 * a technical summary, syncs the attachment controls, focuses the title box and fetches the report
 * list. Screenshot and video capture share the IsScreenshotModeActive flag so only one capture
 * runs at a time. Each capture, compression, deletion and send is wrapped in SetBusy(true) and
 * SetBusy(false), which switch the send, delete and attachment controls off and back on. Images
 * live in the bound Attachments collection and the video in a separate field; the two are merged
 * into one payload array only when the report is sent.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Win32;
using Mitania.Licensing;
using Mitania.Localization;

namespace Mitania
{
    public partial class BugReportWindow : Window
    {
        /// <summary>
        /// Cap on image entries in Attachments only. The video is held in its own field and does
        /// not count toward it, so a sent payload can hold up to three images plus one video.
        /// </summary>
        private const int MaximumAttachments = 3;

        private readonly LicenseManager _licenseManager;
        private readonly BugReportContext _context;
        /// <summary>
        /// The single optional video; null means none is attached. While it is set, the record
        /// button stays disabled until the video is removed or the form is cleared.
        /// </summary>
        private BugReportVideoAttachmentItem? _videoAttachment;

        /// <summary>
        /// Bound list of the user's reports, rebuilt from scratch on each successful refresh.
        /// </summary>
        public ObservableCollection<UserBugReportRecord> MyReports { get; } = new ObservableCollection<UserBugReportRecord>();
        public ObservableCollection<BugReportAttachmentItem> Attachments { get; } = new ObservableCollection<BugReportAttachmentItem>();

        public BugReportWindow(LicenseManager licenseManager, BugReportContext context, bool isLightTheme = false)
        {
            InitializeComponent();
            ResponsiveWindowSizing.Attach(this, 640d, 480d, 10d);
            ApplyWindowTheme(isLightTheme);
            _licenseManager = licenseManager;
            _context = context;
            // The window is its own DataContext so the markup can bind to MyReports and
            // Attachments.
            DataContext = this;
            // Loading work waits for the Loaded event rather than running in the constructor, so
            // the awaited report fetch does not start during construction.
            Loaded += BugReportWindow_Loaded;
        }

        /// <summary>
        /// The default look is whatever the markup defines. For the light theme, each brush key is
        /// replaced in the window's Resources with a fixed RGB colour, so elements that reference
        /// these keys as dynamic resources pick up the new colours.
        /// </summary>
        private void ApplyWindowTheme(bool isLightTheme)
        {
            if (!isLightTheme)
            {
                return;
            }

            SetBrush("BugReportWindowBackgroundBrush", 244, 247, 250);
            SetBrush("BugReportPrimaryTextBrush", 27, 34, 44);
            SetBrush("BugReportInputBackgroundBrush", 255, 255, 255);
            SetBrush("BugReportInputForegroundBrush", 24, 31, 40);
            SetBrush("BugReportBorderBrush", 171, 184, 199);
            SetBrush("BugReportButtonBackgroundBrush", 225, 231, 238);
            SetBrush("BugReportButtonHoverBrush", 211, 222, 234);
            SetBrush("BugReportSemanticButtonForegroundBrush", 255, 255, 255);
            SetBrush("BugReportPanelBackgroundBrush", 255, 255, 255);
            SetBrush("BugReportPanelBorderBrush", 194, 205, 217);
            SetBrush("BugReportMutedTextBrush", 82, 98, 117);
            SetBrush("BugReportAccentBorderBrush", 68, 139, 194);
            SetBrush("BugReportDisabledTextBrush", 112, 123, 138);
            SetBrush("BugReportTabForegroundBrush", 39, 77, 108);
            SetBrush("BugReportTabSelectedTextBrush", 24, 51, 73);
            SetBrush("BugReportDataBackgroundBrush", 255, 255, 255);
            SetBrush("BugReportDataRowBrush", 249, 251, 253);
            SetBrush("BugReportDataAlternateRowBrush", 238, 243, 248);
            SetBrush("BugReportDataBorderBrush", 188, 201, 215);
            SetBrush("BugReportDataHeaderBrush", 216, 229, 241);
            SetBrush("BugReportDataHeaderTextBrush", 25, 38, 51);
            SetBrush("BugReportFixedRowBrush", 226, 245, 232);
            SetBrush("BugReportFixedRowTextBrush", 25, 93, 49);
            SetBrush("BugReportComboBackgroundBrush", 255, 255, 255);
            SetBrush("BugReportComboBorderBrush", 171, 184, 199);
            SetBrush("BugReportComboHoverBrush", 226, 236, 245);
            SetBrush("BugReportComboSelectedBrush", 37, 99, 235);
            SetBrush("BugReportComboTextBrush", 24, 31, 40);
            SetBrush("BugReportTabBrush", 232, 238, 245);
            SetBrush("BugReportTabSelectedBrush", 218, 234, 248);
        }

        /// <summary>
        /// Summary, control state and focus are set synchronously first, so the window is usable
        /// while the report list is fetched; RefreshMyReportsAsync catches its own failures.
        /// </summary>
        private async void BugReportWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TechnicalSummaryTextBlock.Text = BuildTechnicalSummary();
            UpdateVideoAttachmentUi();
            UpdateAttachmentsUi();
            TitleTextBox.Focus();
            await RefreshMyReportsAsync();
        }

        /// <summary>
        /// Set while a screenshot or video capture is running. CaptureScreenAsync and
        /// RecordVideoButton_Click both check it to refuse a second capture.
        /// </summary>
        public bool IsScreenshotModeActive { get; private set; }

        /// <summary>
        /// Captures the screen and lets the user save it as a PNG without attaching it. The
        /// temporary file is deleted in finally whether the copy succeeded, the dialog was
        /// cancelled or an error was shown; the status reports a save only when the copy completed.
        /// </summary>
        private async void StandaloneScreenshotButton_Click(object sender, RoutedEventArgs e)
        {
            string? temporaryPath = null;
            var screenshotSaved = false;
            SetBusy(true, "Apri ciò che vuoi in Vectorforge e premi F8.");
            try
            {
                temporaryPath = await CaptureScreenAsync();
                // A blank path comes back when another capture is already active or when the
                // service returns none. Returning here still runs finally, which restores the
                // controls.
                if (string.IsNullOrWhiteSpace(temporaryPath))
                {
                    return;
                }

                var dialog = new SaveFileDialog
                {
                    Title = Loc.T("Salva screenshot di Vectorforge"),
                    AddExtension = true,
                    DefaultExt = ".png",
                    Filter = "Immagine PNG|*.png",
                    FileName = $"Vectorforge_{DateTime.Now:yyyyMMdd_HHmmss}.png",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    OverwritePrompt = true
                };

                if (dialog.ShowDialog() == true)
                {
                    // Overwrite is passed as true because OverwritePrompt has already made the
                    // dialog ask before an existing file is replaced.
                    File.Copy(temporaryPath, dialog.FileName, true);
                    screenshotSaved = true;
                }
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(this,
                    Loc.F("Dynamic.070", $"Non è stato possibile catturare la schermata.\n\n{ex.Message}"),
                    "Screenshot non riuscito",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                DeleteTemporaryScreenshot(temporaryPath);
                SetBusy(false, screenshotSaved ? "Screenshot salvato." : string.Empty);
            }
        }

        /// <summary>
        /// The limit is checked again here, independent of whether the button is enabled.
        /// </summary>
        private async void CaptureScreenshotButton_Click(object sender, RoutedEventArgs e)
        {
            if (Attachments.Count >= MaximumAttachments)
            {
                return;
            }

            string? temporaryPath = null;
            var screenshotAdded = false;
            SetBusy(true, "Apri ciò che vuoi in Vectorforge e premi F8.");
            try
            {
                temporaryPath = await CaptureScreenAsync();
                if (string.IsNullOrWhiteSpace(temporaryPath))
                {
                    return;
                }

                // Compression runs on a thread-pool thread to keep the UI responsive. The await
                // resumes on the UI thread, where the bound collection has to be modified.
                var attachment = await Task.Run(() => BugReportImageCompressor.Compress(temporaryPath));
                Attachments.Add(attachment);
                screenshotAdded = true;
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(this,
                    Loc.F("Dynamic.070", $"Non è stato possibile catturare la schermata.\n\n{ex.Message}"),
                    "Screenshot non riuscito",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // In every outcome the temporary PNG is deleted and the add buttons are
                // re-evaluated, because the count may now have reached the limit.
                DeleteTemporaryScreenshot(temporaryPath);
                SetBusy(false, screenshotAdded ? "Schermata aggiunta alla segnalazione." : string.Empty);
                UpdateAttachmentsUi();
            }
        }

        /// <summary>
        /// Prevents overlapping captures: a call made while one is running returns null at once.
        /// The flag is cleared in finally, so an exception from the capture service does not leave
        /// capture blocked.
        /// </summary>
        private async Task<string?> CaptureScreenAsync()
        {
            if (IsScreenshotModeActive)
            {
                return null;
            }

            IsScreenshotModeActive = true;
            try
            {
                return await ScreenshotRegionCaptureService.CaptureScreenToTemporaryPngAsync(this);
            }
            finally
            {
                IsScreenshotModeActive = false;
            }
        }

        /// <summary>
        /// Best-effort cleanup. Blank paths are ignored and any deletion error is swallowed, so it
        /// cannot replace the outcome already reported to the user.
        /// </summary>
        private static void DeleteTemporaryScreenshot(string? temporaryPath)
        {
            if (string.IsNullOrWhiteSpace(temporaryPath))
            {
                return;
            }

            try
            {
                File.Delete(temporaryPath);
            }
            catch
            {
                // Risorsa temporanea: nessun errore da mostrare all'utente.
            }
        }

        /// <summary>
        /// Allows one video per report and none while a capture is running. The flag is set
        /// directly here instead of through CaptureScreenAsync, so screenshots are refused while
        /// recording.
        /// </summary>
        private async void RecordVideoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_videoAttachment is not null || IsScreenshotModeActive)
            {
                return;
            }

            var videoAdded = false;
            IsScreenshotModeActive = true;
            SetBusy(true, "Premi F7 per iniziare. Premi ancora F7 per fermare; F9 annulla.");
            try
            {
                var result = await BugReportVideoCaptureService.RecordAsync(this);
                // A null result attaches nothing. The finally block still clears the flag and
                // empties the status line.
                if (result is null)
                {
                    return;
                }

                // The attachment is built off the UI thread, and the field is assigned only after
                // that succeeds, so a failure leaves no video attached.
                _videoAttachment = await Task.Run(() => BugReportVideoCaptureService.CreateAttachment(result));
                videoAdded = true;
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(this,
                    Loc.F("Dynamic.071", $"Non è stato possibile registrare il video.\n\n{ex.Message}"),
                    "Registrazione non riuscita",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // The flag is cleared before the UI updates so UpdateAttachmentsUi can re-enable
                // recording when no video was added.
                IsScreenshotModeActive = false;
                SetBusy(false, videoAdded ? "Video aggiunto alla segnalazione." : string.Empty);
                UpdateVideoAttachmentUi();
                UpdateAttachmentsUi();
            }
        }

        /// <summary>
        /// Clearing the field is enough to remove the video, because it is read only when building
        /// the payload and refreshing these controls.
        /// </summary>
        private void RemoveVideoButton_Click(object sender, RoutedEventArgs e)
        {
            _videoAttachment = null;
            UpdateVideoAttachmentUi();
            UpdateAttachmentsUi();
        }

        private void UpdateVideoAttachmentUi()
        {
            // The null check covers calls made before the named elements exist.
            if (VideoAttachmentBorder is null)
            {
                return;
            }

            var hasVideo = _videoAttachment is not null;
            VideoAttachmentBorder.Visibility = hasVideo ? Visibility.Visible : Visibility.Collapsed;

            // With no video the text blocks are emptied, but the preview image is left in place.
            if (!hasVideo)
            {
                VideoFileNameTextBlock.Text = string.Empty;
                VideoDetailsTextBlock.Text = string.Empty;
                VideoSizeTextBlock.Text = string.Empty;
                return;
            }

            // The preview icon is created once and reused for later videos, since removal never
            // resets Source.
            VideoPreviewImage.Source ??= BugReportVideoCaptureService.CreateVideoPreviewIcon();
            VideoFileNameTextBlock.Text = _videoAttachment!.FileName;
            VideoDetailsTextBlock.Text = _videoAttachment.DetailsLabel;
            VideoSizeTextBlock.Text = _videoAttachment.SizeLabel;
        }

        /// <summary>
        /// Adds images up to the free slots from a multi-select dialog. Example: with one image
        /// attached, remaining is 2. If five files are picked, blank and case-insensitive duplicate
        /// paths are dropped, the first two are kept and compressed in turn, and the limit notice
        /// fires because five exceeds two.
        /// </summary>
        private async void AddImagesButton_Click(object sender, RoutedEventArgs e)
        {
            var remaining = MaximumAttachments - Attachments.Count;
            if (remaining <= 0)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = Loc.T("Seleziona immagini da allegare"),
                Multiselect = true,
                CheckFileExists = true,
                Filter = "Immagini supportate|*.png;*.jpg;*.jpeg;*.bmp;*.webp|PNG|*.png|JPEG|*.jpg;*.jpeg|Bitmap|*.bmp|WebP|*.webp"
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            var files = dialog.FileNames
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(remaining)
                .ToArray();

            if (files.Length == 0)
            {
                return;
            }

            SetBusy(true, "Compressione immagini in corso...");
            try
            {
                foreach (var path in files)
                {
                    var fullPath = Path.GetFullPath(path);
                    // Files already attached are skipped by a case-insensitive comparison with
                    // each item's SourcePath. A skipped file still used one of the taken slots, so
                    // fewer than remaining images may be added.
                    if (Attachments.Any(item => string.Equals(item.SourcePath, fullPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Each file has its own try, so one unreadable image shows a warning and the
                    // loop continues with the rest.
                    try
                    {
                        var attachment = await Task.Run(() => BugReportImageCompressor.Compress(fullPath));
                        Attachments.Add(attachment);
                    }
                    catch (Exception ex)
                    {
                        LocalizedMessageBox.Show(this,
                            Loc.F("Dynamic.072", $"Non è stato possibile preparare '{Path.GetFileName(path)}'.\n\n{ex.Message}"),
                            "Immagine non valida",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }

                // Compares the raw selection count, taken before blanks and duplicates were
                // removed, with the free slots.
                if (dialog.FileNames.Length > remaining)
                {
                    LocalizedMessageBox.Show(this,
                        Loc.F("Dynamic.073", $"Sono state considerate soltanto {remaining} immagini: il limite è {MaximumAttachments}."),
                        "Limite immagini",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            finally
            {
                SetBusy(false, string.Empty);
                UpdateAttachmentsUi();
            }
        }

        private void RemoveAttachmentButton_Click(object sender, RoutedEventArgs e)
        {
            // Each remove button carries its attachment in Tag; clicks without such a Tag are
            // ignored.
            if (sender is Button button && button.Tag is BugReportAttachmentItem attachment)
            {
                Attachments.Remove(attachment);
                UpdateAttachmentsUi();
            }
        }

        /// <summary>
        /// Add buttons depend on both the image count and SendButton.IsEnabled, which SetBusy
        /// clears, so they stay off during busy work. Recording also needs no video and no active
        /// capture.
        /// </summary>
        private void UpdateAttachmentsUi()
        {
            if (AttachmentCounterTextBlock is not null)
            {
                // Shown as count over limit, for example "2 / 3".
                AttachmentCounterTextBlock.Text = $"{Attachments.Count} / {MaximumAttachments}";
            }

            var canAdd = Attachments.Count < MaximumAttachments && SendButton.IsEnabled;
            if (AddImagesButton is not null)
            {
                AddImagesButton.IsEnabled = canAdd;
            }
            if (CaptureScreenshotButton is not null)
            {
                CaptureScreenshotButton.IsEnabled = canAdd;
            }
            if (RecordVideoButton is not null)
            {
                RecordVideoButton.IsEnabled = _videoAttachment is null && SendButton.IsEnabled && !IsScreenshotModeActive;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
            => Close();

        private async void SendButton_Click(object sender, RoutedEventArgs e)
            => await SendAsync();

        private async void RefreshMyReportsButton_Click(object sender, RoutedEventArgs e)
            => await RefreshMyReportsAsync();

        private void MyReportsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyReportsDataGrid.SelectedItem is UserBugReportRecord report)
            {
                MyReportDetailsTextBlock.Text = report.Details;
            }
            else
            {
                MyReportDetailsTextBlock.Text = Loc.T("Seleziona una segnalazione per vedere il dettaglio.");
            }
        }

        /// <summary>
        /// Asks for confirmation, then has the license manager delete fixed reports and reloads the
        /// list. The delete button is disabled explicitly and re-enabled in finally, before
        /// SetBusy(false) sets the same value again.
        /// </summary>
        private async void DeleteCorrectedReportsButton_Click(object sender, RoutedEventArgs e)
        {
            if (LocalizedMessageBox.Show(
                    this,
                    "Vuoi eliminare da questo PC tutte le segnalazioni già corrette? Le segnalazioni ancora aperte resteranno visibili.",
                    "Elimina segnalazioni corrette",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            SetBusy(true, "Eliminazione segnalazioni corrette...");
            DeleteCorrectedReportsButton.IsEnabled = false;

            try
            {
                var deleted = await _licenseManager.DeleteCorrectedBugReportsAsync();
                await RefreshMyReportsAsync();
                // This status replaces the count message that RefreshMyReportsAsync has just
                // written.
                ReportsStatusTextBlock.Text = deleted > 0
                    ? $"Segnalazioni corrette eliminate: {deleted}."
                    : "Non ci sono segnalazioni corrette da eliminare.";
            }
            catch
            {
                ReportsStatusTextBlock.Text = Loc.T("Non è stato possibile eliminare le segnalazioni corrette.");
            }
            finally
            {
                DeleteCorrectedReportsButton.IsEnabled = true;
                SetBusy(false, string.Empty);
            }
        }

        /// <summary>
        /// Validates the form, then sends one payload built from the text fields, combo selections,
        /// the technical-data choice, the context and all attachments. The trimmed title needs at
        /// least four characters, and at least one of steps, actual and expected must reach four.
        /// Example: title "Crash" (5) with steps "ok", actual empty and expected "no" passes the
        /// title check but fails the details check.
        /// </summary>
        private async Task SendAsync()
        {
            var title = TitleTextBox.Text.Trim();
            var steps = StepsTextBox.Text.Trim();
            var actual = ActualTextBox.Text.Trim();
            var expected = ExpectedTextBox.Text.Trim();

            if (title.Length < 4)
            {
                LocalizedMessageBox.Show(this, "Inserisci un titolo breve per identificare il problema.", "Titolo richiesto", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (steps.Length < 4 && actual.Length < 4 && expected.Length < 4)
            {
                LocalizedMessageBox.Show(this, "Inserisci almeno una breve descrizione del problema in uno dei campi principali.", "Dettagli richiesti", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetBusy(true, "Invio segnalazione in corso...");
            try
            {
                var ok = await _licenseManager.ReportBugAsync(new BugReportPayload
                {
                    Area = GetComboText(AreaComboBox),
                    Severity = GetComboText(SeverityComboBox),
                    Title = title,
                    Steps = steps,
                    Actual = actual,
                    Expected = expected,
                    Contact = ContactTextBox.Text.Trim(),
                    IncludeTechnicalData = IncludeTechnicalDataCheckBox.IsChecked == true,
                    Context = _context,
                    Attachments = BuildAttachmentPayloads()
                });

                // On success the form is cleared, the list is reloaded and the second tab (index
                // 1) is selected so the new report can be seen.
                if (ok)
                {
                    ClearReportFields();
                    await RefreshMyReportsAsync();
                    BugTabs.SelectedIndex = 1;
                    LocalizedMessageBox.Show(this, "Segnalazione inviata correttamente. Potrai seguirne lo stato nella scheda Le mie segnalazioni.", "Segnalazione inviata", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // After a false result the manager's last error is shown. A null or blank
                    // value falls back to a generic connection message.
                    var serverError = _licenseManager.LastBugReportError?.Trim() ?? string.Empty;
                    var message = string.IsNullOrWhiteSpace(serverError)
                        ? "Non sono riuscito a inviare la segnalazione. Controlla la connessione e riprova."
                        : Loc.F("Dynamic.074", $"Non sono riuscito a inviare la segnalazione.\n\nDettaglio server:\n{serverError}");

                    LocalizedMessageBox.Show(this, message, "Invio non riuscito", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                SetBusy(false, string.Empty);
            }
        }

        /// <summary>
        /// Images come first in their displayed order, followed by the video if present. The array
        /// is built fresh on each call, so later changes to Attachments do not alter an array
        /// already handed over.
        /// </summary>
        private BugReportAttachmentPayload[] BuildAttachmentPayloads()
        {
            var attachments = Attachments
                .Select(item => item.Payload)
                .ToList();

            if (_videoAttachment is not null)
            {
                attachments.Add(_videoAttachment.Payload);
            }

            return attachments.ToArray();
        }

        /// <summary>
        /// Replaces the list with the server's current reports and counts fixed and unread-fixed
        /// entries in the same pass. The list is cleared only after the fetch succeeds, so a failed
        /// load keeps the previous rows and only changes the status text.
        /// </summary>
        private async Task RefreshMyReportsAsync()
        {
            ReportsStatusTextBlock.Text = Loc.T("Caricamento segnalazioni...");

            try
            {
                var reports = await _licenseManager.GetMyBugReportsAsync();
                MyReports.Clear();
                var fixedCount = 0;
                var unreadFixedCount = 0;
                foreach (var report in reports)
                {
                    MyReports.Add(report);
                    if (report.IsFixed)
                    {
                        fixedCount++;
                    }

                    if (report.IsFixedUnread)
                    {
                        unreadFixedCount++;
                    }
                }

                ReportsStatusTextBlock.Text = fixedCount > 0
                    ? Loc.F("Dynamic.075", $"Segnalazioni caricate: {MyReports.Count}. Corrette: {fixedCount}. I fix confermati saranno disponibili dal prossimo aggiornamento.")
                    : $"Segnalazioni caricate: {MyReports.Count}.";

                // La conferma di lettura non deve rendere lenta
                // l'apertura o l'aggiornamento dell'elenco. Confermiamo le
                // segnalazioni corrette in background senza bloccare la finestra.
                if (unreadFixedCount > 0)
                {
                    // The call is not awaited, so a failure of the returned task is not handled by
                    // the catch below.
                    _ = _licenseManager.AcknowledgeFixedBugReportsAsync();
                }
            }
            catch
            {
                ReportsStatusTextBlock.Text = Loc.T("Non è stato possibile caricare le tue segnalazioni.");
            }
        }

        /// <summary>
        /// Only the four text fields and the attachments are reset; the combos, contact box and
        /// technical-data checkbox keep their values.
        /// </summary>
        private void ClearReportFields()
        {
            TitleTextBox.Clear();
            StepsTextBox.Clear();
            ActualTextBox.Clear();
            ExpectedTextBox.Clear();
            Attachments.Clear();
            _videoAttachment = null;
            UpdateVideoAttachmentUi();
            UpdateAttachmentsUi();
        }

        /// <summary>
        /// Builds the read-only summary shown on load. Zoom and machine profile lines appear only
        /// when non-blank, and TrimEnd drops the final newline.
        /// </summary>
        private string BuildTechnicalSummary()
        {
            var license = _licenseManager.CurrentLicense;
            var text = new StringBuilder();
            text.AppendLine($"Versione: {GetAppVersion()}");
            text.AppendLine($"Sistema: {Environment.OSVersion.VersionString}");
            text.AppendLine($"Licenza: {license.Type} / {license.Status}");
            // The machine id is shortened by MaskMachineId before display.
            text.AppendLine($"Macchina: {MaskMachineId(_licenseManager.MachineId)}");
            text.AppendLine($"Strumento: {_context.CurrentTool}");
            text.AppendLine($"Oggetti: {_context.WorkspaceItemsCount} | Selezionati: {_context.SelectedItemsCount}");

            if (!string.IsNullOrWhiteSpace(_context.ZoomLabel))
            {
                text.AppendLine($"Zoom: {_context.ZoomLabel}");
            }

            if (!string.IsNullOrWhiteSpace(_context.MachineProfile))
            {
                text.AppendLine($"Profilo macchina: {_context.MachineProfile}");
            }

            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Prefers the selected item's Tag, then its Content, so the value sent can differ from the
        /// visible label. With no ComboBoxItem selected, for example text typed into an editable
        /// combo, the combo's Text is used.
        /// </summary>
        private static string GetComboText(ComboBox comboBox)
        {
            if (comboBox.SelectedItem is ComboBoxItem item)
            {
                return item.Tag?.ToString() ?? item.Content?.ToString() ?? string.Empty;
            }

            return comboBox.Text ?? string.Empty;
        }

        private static string GetAppVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version is null ? string.Empty : $"{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// Keeps at most the first ten characters. A 32-character id shows as its first ten
        /// followed by an ellipsis; an id of ten or fewer is shown whole.
        /// </summary>
        private static string MaskMachineId(string? machineId)
        {
            if (string.IsNullOrWhiteSpace(machineId))
            {
                return string.Empty;
            }

            return machineId.Length <= 10 ? machineId : machineId.Substring(0, 10) + "…";
        }

        /// <summary>
        /// Central busy switch. While busy it disables send, delete, the attachment list and every
        /// capture button; on release it re-derives the add and record buttons from the image count
        /// and the video field. The status string is passed through Loc.T before display.
        /// </summary>
        private void SetBusy(bool isBusy, string status)
        {
            SendButton.IsEnabled = !isBusy;
            if (DeleteCorrectedReportsButton is not null)
            {
                DeleteCorrectedReportsButton.IsEnabled = !isBusy;
            }
            if (AttachmentsItemsControl is not null)
            {
                AttachmentsItemsControl.IsEnabled = !isBusy;
            }
            var canAdd = !isBusy && Attachments.Count < MaximumAttachments;
            if (AddImagesButton is not null)
            {
                AddImagesButton.IsEnabled = canAdd;
            }
            if (CaptureScreenshotButton is not null)
            {
                CaptureScreenshotButton.IsEnabled = canAdd;
            }
            if (StandaloneScreenshotButton is not null)
            {
                StandaloneScreenshotButton.IsEnabled = !isBusy;
            }
            if (RecordVideoButton is not null)
            {
                RecordVideoButton.IsEnabled = !isBusy && _videoAttachment is null;
            }
            StatusTextBlock.Text = Loc.T(status);
        }

        private void SetBrush(string key, byte r, byte g, byte b)
        {
            // Assigning into the window's own Resources overrides any resource with the same key
            // from higher up, for this window only.
            Resources[key] = new SolidColorBrush(Color.FromRgb(r, g, b));
        }
    }
}
