/*
 * Captures unhandled exceptions from three global hooks, saves each as an indented JSON crash
 * report under the local application data folder, and uploads saved reports through
 * LicenseManager.ReportBugAsync. Install must run once to subscribe the hooks, while TrackAction
 * fills a bounded, lock-guarded queue of timestamped actions that is copied into every report.
 * UI-thread crashes ask the user before uploading and then shut the application down; unobserved
 * task errors and startup errors upload without asking; AppDomain crashes are only written to
 * disk. Reports that are not uploaded stay in the folder, and ProcessPendingReportsAsync retries
 * them on a later run, moving uploads to "sent" and unreadable files to "bad".
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Mitania.Licensing;
using Mitania.Localization;

namespace Mitania;

public static class CrashReportService
{
    /// <summary>
    /// Once the queue passes this size, TrackAction drops the oldest entries.
    /// </summary>
    private const int MaxRecentActions = 40;
    /// <summary>
    /// Only successful uploads count toward this limit; failed uploads and unreadable files do not.
    /// </summary>
    private const int MaxPendingReportsPerStartup = 5;
    /// <summary>
    /// Guards RecentActions, which TrackAction and GetRecentActionsSnapshot may reach from
    /// different threads.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static readonly Queue<string> RecentActions = new();
    /// <summary>
    /// Set on the first Install call, so later calls do not subscribe the handlers a second time.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// A 0/1 flag switched with Interlocked.Exchange. It is never reset, so after the first UI
    /// crash every later dispatcher exception returns without being marked handled.
    /// </summary>
    private static int _isHandlingCrash;

    private static string CrashReportsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Vectorforge",
        "CrashReports");

    private static string SentReportsFolder => Path.Combine(CrashReportsFolder, "sent");

    /// <summary>
    /// The shape of each crash JSON file. Property names are matched case-insensitively when a file
    /// is read back.
    /// </summary>
    private sealed class SavedCrashReport
    {
        public string CrashId { get; set; } = string.Empty;
        public DateTimeOffset CreatedAtUtc { get; set; }
        public BugReportPayload Payload { get; set; } = new BugReportPayload();
    }

    public static void Install(Application application)
    {
        if (_installed)
        {
            return;
        }

        _installed = true;
        TrackAction("Avvio Vectorforge");

        application.DispatcherUnhandledException += Application_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
    }

    /// <summary>
    /// Each entry is the local time followed by the trimmed text, for example "05/03/2024 14:02:11
    /// - Save". Blank or whitespace-only actions are ignored.
    /// </summary>
    public static void TrackAction(string action)
    {
        if (string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        lock (SyncRoot)
        {
            RecentActions.Enqueue($"{DateTimeOffset.Now:dd/MM/yyyy HH:mm:ss} - {action.Trim()}");
            // Every enqueue beyond the cap removes one old entry: with 40 entries, adding a 41st
            // drops the oldest.
            while (RecentActions.Count > MaxRecentActions)
            {
                RecentActions.Dequeue();
            }
        }
    }

    /// <summary>
    /// Retries reports left from earlier runs. Every exception, including cancellation, is
    /// swallowed, so callers see the task complete normally.
    /// </summary>
    public static async Task ProcessPendingReportsAsync(LicenseManager licenseManager, CancellationToken cancellationToken = default)
    {
        try
        {
            Directory.CreateDirectory(CrashReportsFolder);
            Directory.CreateDirectory(SentReportsFolder);

            // Mantiene l'ordine cronologico dei file e limita gli invii per avvio.
            string[] files = Directory.GetFiles(CrashReportsFolder, "*.json", SearchOption.TopDirectoryOnly);
            // File names begin with crash_yyyyMMdd_HHmmss, so sorting by name puts the oldest
            // reports first.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            int processed = 0;
            foreach (string file in files)
            {
                // The OperationCanceledException thrown here is caught by the outer catch, which
                // stops the pass quietly.
                cancellationToken.ThrowIfCancellationRequested();

                if (processed >= MaxPendingReportsPerStartup)
                {
                    break;
                }

                // A null result means missing or malformed JSON. A read error from the file system
                // instead falls to the outer catch and ends the whole pass.
                SavedCrashReport? saved = await LoadSavedCrashReportAsync(file, cancellationToken).ConfigureAwait(false);
                if (saved == null)
                {
                    TryMoveBadFile(file);
                }
                else if (await UploadSavedReportAsync(licenseManager, saved, cancellationToken).ConfigureAwait(false))
                {
                    // When the upload fails, the file stays where it is and is tried again on the
                    // next run.
                    MoveToSent(file);
                    processed++;
                }
            }
        }
        catch
        {
            // Non bloccare l'avvio se il tentativo di invio pending fallisce.
        }
    }

    /// <summary>
    /// Saves and uploads the report without prompting the user, and leaves the application running.
    /// </summary>
    public static async Task ReportStartupExceptionAsync(Exception exception)
    {
        await SaveAndUploadCrashAsync(exception, "Avvio applicazione", askUser: false, shutdownAfter: false)
            .ConfigureAwait(false);
    }

    public static string[] GetRecentActionsSnapshot()
    {
        lock (SyncRoot)
        {
            return RecentActions.ToArray();
        }
    }

    private static void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Exchange returns the previous value, so only the first caller sees 0 and goes on to
        // handle the crash.
        if (System.Threading.Interlocked.Exchange(ref _isHandlingCrash, 1) == 1)
        {
            return;
        }

        // Marking the exception handled stops WPF from ending the process at once, so the prompt
        // and upload can run before the explicit shutdown in HandleUiCrashAndShutdownAsync.
        e.Handled = true;
        _ = HandleUiCrashAndShutdownAsync(e.Exception);
    }

    private static async Task HandleUiCrashAndShutdownAsync(Exception exception)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured dispatcher context. The
            // Application.Shutdown call in finally therefore runs on the UI thread.
            await SaveAndUploadCrashAsync(exception, "Crash UI WPF", askUser: true, shutdownAfter: true)
                .ConfigureAwait(true);
        }
        finally
        {
            try
            {
                // Il backup va fatto comunque. Se il motore non risponde non
                // lasciamo aperta una finestra senza editor/canvas funzionante.
                Application.Current?.Shutdown(-1);
            }
            catch
            {
                // If Shutdown throws, the process is ended directly with the same exit code.
                Environment.Exit(-1);
            }
        }
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // An object thrown that is not an Exception is ignored and produces no report.
        if (e.ExceptionObject is not Exception exception)
        {
            return;
        }

        // Questo punto può intercettare crash non-UI meno comuni. Qui salviamo
        // prima in locale: se il programma sta per chiudersi non possiamo
        // garantire l'invio immediato, ma il report sarà ripreso alla prossima
        // sessione tramite ProcessPendingReportsAsync.
        SaveCrashToDisk(exception, e.IsTerminating ? "Crash fatale" : "Errore non gestito");
    }

    private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Marks the exception as observed before it is reported in the background.
        e.SetObserved();
        _ = SaveAndUploadCrashAsync(e.Exception, "Errore async non osservato", askUser: false, shutdownAfter: false);
    }

    /// <summary>
    /// Writes the report to disk first, then uploads it only when consent is given: asked for when
    /// askUser is true, assumed otherwise.
    /// </summary>
    private static async Task SaveAndUploadCrashAsync(Exception exception, string crashKind, bool askUser, bool shutdownAfter)
    {
        // Saving first leaves a record even if the user declines or the upload fails. When the
        // write fails, savedPath is empty, LoadSavedCrashReportAsync returns null, and nothing is
        // uploaded.
        string savedPath = SaveCrashToDisk(exception, crashKind);
        bool userAccepted = !askUser;

        if (askUser)
        {
            try
            {
                userAccepted = LocalizedMessageBox.Show(
                    Loc.T("Vectorforge ha rilevato un errore e deve chiudersi.\n\n") +
                    Loc.T("Vuoi inviare ad Selrelia il report tecnico del crash?\n") +
                    Loc.T("Contiene errore, stack trace, versione programma, sistema operativo e dati licenza minimi. Non invia progetti o file personali."),
                    "Crash Vectorforge",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Error) == MessageBoxResult.Yes;
            }
            catch
            {
                // Any failure to show the dialog counts as a refusal. The saved file then stays in
                // the folder like any unsent report.
                userAccepted = false;
            }
        }

        if (!userAccepted)
        {
            return;
        }

        try
        {
            // The crash handlers receive no LicenseManager, so a new one is built here and its
            // local license is loaded before the upload.
            var manager = new LicenseManager();
            await manager.LoadLocalLicenseAsync(default).ConfigureAwait(false);

            // The report is read back from disk, so the upload sends the same content that was
            // saved.
            SavedCrashReport? savedReport = await LoadSavedCrashReportAsync(savedPath, CancellationToken.None).ConfigureAwait(false);
            if (savedReport != null)
            {
                if (await UploadSavedReportAsync(manager, savedReport, CancellationToken.None).ConfigureAwait(false))
                {
                    MoveToSent(savedPath);
                }
            }
        }
        catch
        {
            // Nessun secondo errore mostrato dentro il canale crash. Il report
            // resta nella cartella locale e verrà ritentato alla prossima run.
        }
    }

    /// <summary>
    /// Returns the written path, or an empty string on any failure, which callers treat as nothing
    /// saved.
    /// </summary>
    private static string SaveCrashToDisk(Exception exception, string crashKind)
    {
        try
        {
            Directory.CreateDirectory(CrashReportsFolder);
            // The "N" format gives 32 hex digits with no hyphens. The same id goes into the JSON
            // content and into the file name.
            string crashId = Guid.NewGuid().ToString("N");
            var saved = new SavedCrashReport
            {
                CrashId = crashId,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                Payload = BuildPayload(exception, crashKind, crashId)
            };

            // The UTC timestamp has one-second resolution, and the GUID keeps names unique when
            // two crashes fall in the same second.
            string path = Path.Combine(CrashReportsFolder, $"crash_{DateTimeOffset.UtcNow:yyyyMMdd_HHmmss}_{crashId}.json");
            string json = JsonSerializer.Serialize(saved, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(path, json, Encoding.UTF8);
            return path;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static BugReportPayload BuildPayload(Exception exception, string crashKind, string crashId)
    {
        // An AggregateException with exactly one inner exception is unwrapped, so a faulted task
        // reports the real exception type. With two or more inner exceptions the aggregate is
        // kept, and BuildExceptionText lists each one.
        Exception actual = exception is AggregateException aggregate && aggregate.InnerExceptions.Count == 1
            ? aggregate.InnerExceptions[0]
            : exception;

        // HResult is written as 8 uppercase hex digits, so -2147024809 becomes 0x80070057. Only
        // the first level of InnerException is captured.
        var context = new BugReportContext
        {
            IsCrashReport = true,
            CrashId = crashId,
            CrashKind = crashKind,
            ExceptionType = actual.GetType().FullName ?? actual.GetType().Name,
            ExceptionMessage = actual.Message ?? string.Empty,
            ExceptionSource = actual.Source ?? string.Empty,
            ExceptionTargetSite = actual.TargetSite?.ToString() ?? string.Empty,
            ExceptionHResult = $"0x{actual.HResult:X8}",
            ExceptionStackTrace = actual.StackTrace ?? string.Empty,
            InnerExceptionType = actual.InnerException?.GetType().FullName ?? string.Empty,
            InnerExceptionMessage = actual.InnerException?.Message ?? string.Empty,
            InnerExceptionStackTrace = actual.InnerException?.StackTrace ?? string.Empty,
            ThreadName = Thread.CurrentThread.Name ?? string.Empty,
            ManagedThreadId = Environment.CurrentManagedThreadId,
            RecentActions = GetRecentActionsSnapshot()
        };

        string technical = BuildExceptionText(actual);

        // Actual holds the exception text capped by Trim, while Context keeps the full message and
        // stack trace fields.
        return new BugReportPayload
        {
            Area = "Crash automatico",
            Severity = "Critico",
            Title = "Crash: " + actual.GetType().Name,
            Steps = "Crash intercettato automaticamente dal gestore errori globale di Vectorforge.",
            Actual = Trim(technical, 2900),
            Expected = "Vectorforge non dovrebbe chiudersi o interrompere il lavoro dell'utente.",
            Contact = string.Empty,
            IncludeTechnicalData = true,
            Context = context
        };
    }

    /// <summary>
    /// Returns true only when ReportBugAsync reports success. A null payload or any exception gives
    /// false, which leaves the file for a retry.
    /// </summary>
    private static async Task<bool> UploadSavedReportAsync(LicenseManager manager, SavedCrashReport saved, CancellationToken cancellationToken)
    {
        if (saved.Payload == null)
        {
            return false;
        }

        try
        {
            // The local license is loaded only when none is present yet, so a manager that already
            // holds one is used as it is.
            if (manager.CurrentLicense.Status == LicenseStatus.Missing)
            {
                await manager.LoadLocalLicenseAsync(cancellationToken).ConfigureAwait(false);
            }

            return await manager.ReportBugAsync(saved.Payload, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Fail-soft intenzionale: se l'invio automatico fallisce (es.
            // connessione assente durante un crash), il crash report resta in
            // locale e verrà ritentato al prossimo avvio.
            return false;
        }
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, or JSON that fails to parse. File read errors
    /// are not caught here and reach the caller.
    /// </summary>
    private static async Task<SavedCrashReport?> LoadSavedCrashReportAsync(string path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        string json = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<SavedCrashReport>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the text from exception.ToString(). For an aggregate with two inner exceptions, it
    /// then adds sections headed "--- Inner aggregate #1 ---" and "--- Inner aggregate #2 ---".
    /// </summary>
    private static string BuildExceptionText(Exception exception)
    {
        var builder = new StringBuilder();
        builder.AppendLine(exception.ToString());

        if (exception is AggregateException aggregate)
        {
            for (int i = 0; i < aggregate.InnerExceptions.Count; i++)
            {
                builder.AppendLine();
                builder.AppendLine($"--- Inner aggregate #{i + 1} ---");
                builder.AppendLine(aggregate.InnerExceptions[i].ToString());
            }
        }

        // TrimEnd removes the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// A 3000-character value keeps its first 2900 characters plus the truncation note. Null, empty
    /// or short values are returned unchanged.
    /// </summary>
    private static string Trim(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value;
        }

        return value[..maxLength] + "\n... [troncato: dettaglio completo nel JSON tecnico]";
    }

    private static void MoveToSent(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(SentReportsFolder);
            string destination = Path.Combine(SentReportsFolder, Path.GetFileName(path));
            // File.Move without overwrite throws if the target exists, so an earlier report with
            // the same name in "sent" is deleted first.
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }

            File.Move(path, destination);
        }
        catch
        {
            // Se non si può spostare, il file resta pendente: meglio un retry
            // che perdere il dettaglio tecnico del crash.
        }
    }

    private static void TryMoveBadFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            string badFolder = Path.Combine(CrashReportsFolder, "bad");
            Directory.CreateDirectory(badFolder);
            // overwrite: true replaces an earlier file of the same name in "bad", so a repeated
            // failure cannot block the move.
            File.Move(path, Path.Combine(badFolder, Path.GetFileName(path)), overwrite: true);
        }
        catch
        {
            // Nessun effetto sulla chiusura sicura.
        }
    }
}
