/*
 * Builds bug-report payloads from laser job failure details, stores each one as an indented JSON
 * file under the local application data folder, and tries to upload it through the LicenseManager.
 * SaveAndUploadAsync writes the file first, then uploads, and moves the file into the sent
 * subfolder on success. ProcessPendingReportsAsync later retries files still left in the reports
 * folder, and moves files that cannot be read as a report into a bad subfolder. Upload and move
 * failures are swallowed and become false or are ignored. SaveAndUploadAsync throws only for a
 * null info, a failed save or cancellation during the save.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Mitania.Licensing;

namespace Mitania;

public static class LaserJobReportService
{
    /// <summary>
    /// Caps successful uploads per retry run. Files whose upload fails, or that are moved to bad,
    /// do not count, so one run can still attempt every pending file.
    /// </summary>
    private const int MaxPendingReportsPerRun = 3;

    /// <summary>
    /// Root of the pending queue. Only files directly in it are retried, because the sent and bad
    /// subfolders below it are excluded by the top-directory search.
    /// </summary>
    private static string ReportsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Vectorforge",
        "LaserJobReports");

    private static string SentReportsFolder => Path.Combine(ReportsFolder, "sent");

    /// <summary>
    /// Builds an id from laserjob_, the UTC time as yyyyMMdd_HHmmss, an underscore and the first 8
    /// hex digits of a new GUID, 33 characters in all. The prefix matches the retry search pattern,
    /// and the timestamp makes an ordinal sort follow creation time.
    /// </summary>
    public static string CreateJobId()
    {
        return "laserjob_" + DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    /// <summary>
    /// Retries saved reports in name order and stops after three successful uploads or on
    /// cancellation. Any exception not handled per file ends the run silently through the outer
    /// catch, including cancellation and read errors other than JSON parse failures.
    /// </summary>
    public static async Task ProcessPendingReportsAsync(LicenseManager manager, CancellationToken cancellationToken = default)
    {
        try
        {
            Directory.CreateDirectory(ReportsFolder);
            Directory.CreateDirectory(SentReportsFolder);

            string[] files = Directory.GetFiles(ReportsFolder, "laserjob_*.json", SearchOption.TopDirectoryOnly);
            // Names share the laserjob_ prefix followed by the timestamp, so this ordinal sort
            // processes older reports first.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            int processed = 0;
            foreach (string file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (processed >= MaxPendingReportsPerRun)
                    break;

                SavedLaserJobReport? saved;
                try
                {
                    saved = await LoadSavedReportAsync(file, cancellationToken).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    saved = null;
                }
                // Files that are malformed, deserialize to null or carry no payload can never be
                // sent, so they are moved aside instead of being read again on every run.
                if (saved == null || saved.Payload == null)
                {
                    TryMoveBadFile(file);
                    continue;
                }

                // A failed upload leaves the file in place for a later run. Success moves it to
                // sent and counts toward the per-run cap.
                if (await UploadPayloadAsync(manager, saved.Payload, cancellationToken).ConfigureAwait(false))
                {
                    MoveToSent(file);
                    processed++;
                }
            }
        }
        catch
        {
            // Reporting non deve mai far fallire l'app.
        }
    }

    /// <summary>
    /// Writes the report to disk before uploading, so a failed or interrupted upload still leaves a
    /// file for ProcessPendingReportsAsync. Upload failures return Sent false instead of throwing.
    /// LocalPath is the path as saved, even after a successful move has relocated the file into
    /// sent.
    /// </summary>
    public static async Task<(bool Sent, string LocalPath)> SaveAndUploadAsync(LicenseManager manager, LaserJobFailureInfo info, CancellationToken cancellationToken = default)
    {
        if (info == null)
            throw new ArgumentNullException(nameof(info));

        BugReportPayload payload = BuildPayload(info);
        string localPath = await SavePayloadAsync(info.JobId, payload, cancellationToken).ConfigureAwait(false);
        bool sent = await UploadPayloadAsync(manager, payload, cancellationToken).ConfigureAwait(false);
        if (sent)
            MoveToSent(localPath);

        return (sent, localPath);
    }

    private static BugReportPayload BuildPayload(LaserJobFailureInfo info)
    {
        // Blank categories fall back to a fixed label. Others are trimmed and cut to 70
        // characters, so a 90-character category keeps only its first 70 in the title.
        string category = string.IsNullOrWhiteSpace(info.FailureCategory) ? "errore lavorazione" : info.FailureCategory.Trim();
        if (category.Length > 70)
            category = category.Substring(0, 70);

        // Carries every raw failure field, while Steps and Actual below are text summaries; Actual
        // is capped but nothing in this context is cut here. Times use the round-trip O format so
        // they keep their offset.
        var context = new BugReportContext
        {
            CurrentTool = "Laser/G-code",
            SelectedItemsCount = 0,
            WorkspaceItemsCount = 0,
            MachineProfile = info.MachineProfile,
            IsLaserJobReport = true,
            LaserJobId = info.JobId,
            LaserJobKind = info.JobKind,
            LaserPortName = info.PortName,
            LaserBaudRate = info.BaudRate,
            LaserTotalLines = info.TotalLines,
            LaserSentLines = info.SentLines,
            LaserFailedLineNumber = info.FailedLineNumber,
            LaserTimeoutMs = info.TimeoutMs,
            LaserFailureCategory = info.FailureCategory,
            LaserFailureReason = info.FailureReason,
            LaserMessage = info.Message,
            LaserCurrentLine = info.CurrentLine,
            LaserMachineResponse = info.MachineResponse,
            LaserLastKnownPosition = info.LastKnownPosition,
            LaserSerialLogPath = info.SerialLogPath,
            LaserLocalFailureReportPath = info.LocalFailureReportPath,
            LaserStartedAtUtc = info.StartedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            LaserFailedAtUtc = info.FailedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            LaserDuration = info.Duration.ToString(),
            LaserGCodeContext = info.GCodeContext,
            LaserRecentSentLines = info.RecentSentLines,
            LaserRecentMachineResponses = info.RecentMachineResponses,
            LaserExceptionType = info.ExceptionType,
            LaserExceptionMessage = info.ExceptionMessage,
            LaserExceptionStackTrace = info.ExceptionStackTrace
        };

        return new BugReportPayload
        {
            Area = "Lavorazione laser / G-code",
            Severity = "Alta - lavorazione interrotta",
            Title = Loc.T("Errore lavorazione laser: ") + category,
            Steps = BuildSteps(info),
            Actual = Trim(BuildActual(info), 3500),
            Expected = "La lavorazione dovrebbe completarsi oppure fermarsi con una diagnosi chiara, sicura e riproducibile.",
            Contact = string.Empty,
            IncludeTechnicalData = true,
            Context = context
        };
    }

    /// <summary>
    /// Summarizes how the job was connected and where it stopped. The job kind and machine profile
    /// lines appear only when not blank, and TrimEnd drops the final line break.
    /// </summary>
    private static string BuildSteps(LaserJobFailureInfo info)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Report automatico generato durante l'invio G-code alla macchina laser.");
        sb.AppendLine("Job ID: " + info.JobId);
        if (!string.IsNullOrWhiteSpace(info.JobKind))
            sb.AppendLine("Tipo lavoro: " + info.JobKind);
        // The baud suffix appears only for a positive rate: port COM3 at 115200 gives COM3 @
        // 115200 baud, while a rate of 0 leaves just the port name.
        sb.AppendLine("Collegamento: " + info.PortName + (info.BaudRate > 0 ? " @ " + info.BaudRate.ToString(CultureInfo.InvariantCulture) + " baud" : string.Empty));
        if (!string.IsNullOrWhiteSpace(info.MachineProfile))
            sb.AppendLine("Profilo macchina: " + info.MachineProfile);
        sb.AppendLine("Riga fallita: " + FormatLineProgress(info));
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds the readable failure description in fixed sections. An empty current line, machine
    /// response or G-code context gets placeholder text, so each of those headers is followed by a
    /// line.
    /// </summary>
    private static string BuildActual(LaserJobFailureInfo info)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Categoria: " + info.FailureCategory);
        sb.AppendLine("Motivo: " + info.FailureReason);
        sb.AppendLine("Messaggio: " + info.Message);
        sb.AppendLine("Durata prima del problema: " + info.Duration.ToString());
        sb.AppendLine("Righe inviate: " + FormatLineProgress(info));
        // Timeout line appears only for a positive value, printed in milliseconds.
        if (info.TimeoutMs > 0)
            sb.AppendLine("Timeout usato: " + info.TimeoutMs.ToString(CultureInfo.InvariantCulture) + " ms");
        if (!string.IsNullOrWhiteSpace(info.LastKnownPosition))
            sb.AppendLine("Ultima posizione nota: " + info.LastKnownPosition);

        sb.AppendLine();
        sb.AppendLine("Riga G-code corrente:");
        sb.AppendLine(string.IsNullOrWhiteSpace(info.CurrentLine) ? "<non disponibile>" : info.CurrentLine);

        sb.AppendLine();
        sb.AppendLine("Risposta macchina:");
        sb.AppendLine(string.IsNullOrWhiteSpace(info.MachineResponse) ? "<nessuna risposta>" : info.MachineResponse.Trim());

        sb.AppendLine();
        sb.AppendLine("Contesto G-code attorno al problema:");
        if (info.GCodeContext.Length == 0)
        {
            sb.AppendLine("<non disponibile>");
        }
        else
        {
            foreach (string line in info.GCodeContext)
                sb.AppendLine(line);
        }

        // The exception section appears when either the type or the message is present. The stack
        // trace is added only if it is not blank.
        if (!string.IsNullOrWhiteSpace(info.ExceptionType) || !string.IsNullOrWhiteSpace(info.ExceptionMessage))
        {
            sb.AppendLine();
            sb.AppendLine("Eccezione:");
            sb.AppendLine(info.ExceptionType + ": " + info.ExceptionMessage);
            if (!string.IsNullOrWhiteSpace(info.ExceptionStackTrace))
                sb.AppendLine(info.ExceptionStackTrace);
        }

        sb.AppendLine();
        sb.AppendLine("Log seriale locale: " + info.SerialLogPath);
        sb.AppendLine("Report locale: " + info.LocalFailureReportPath);
        return sb.ToString().TrimEnd();
    }

    private static string FormatLineProgress(LaserJobFailureInfo info)
    {
        if (info.FailedLineNumber > 0)
            return info.FailedLineNumber.ToString(CultureInfo.InvariantCulture) + " / " + info.TotalLines.ToString(CultureInfo.InvariantCulture);
        return info.SentLines.ToString(CultureInfo.InvariantCulture) + " / " + info.TotalLines.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns whatever ReportBugAsync reports, first loading the local license when the current
    /// status is Missing. Any exception, cancellation included, becomes false, so callers treat the
    /// report as not sent.
    /// </summary>
    private static async Task<bool> UploadPayloadAsync(LicenseManager manager, BugReportPayload payload, CancellationToken cancellationToken)
    {
        try
        {
            if (manager.CurrentLicense.Status == LicenseStatus.Missing)
                await manager.LoadLocalLicenseAsync(cancellationToken).ConfigureAwait(false);

            return await manager.ReportBugAsync(payload, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Files are named from the sanitized job id, an underscore, the UTC save time to the second
    /// and .json; a blank id gets a fresh CreateJobId value. Saving twice for the same id in the
    /// same second targets the same path and replaces the earlier file.
    /// </summary>
    private static async Task<string> SavePayloadAsync(string jobId, BugReportPayload payload, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(ReportsFolder);
        string safeId = string.IsNullOrWhiteSpace(jobId) ? CreateJobId() : MakeSafeFileToken(jobId);
        string path = Path.Combine(ReportsFolder, safeId + "_" + DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");

        var saved = new SavedLaserJobReport
        {
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Payload = payload
        };
        string json = JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Matches property names case-insensitively. A JsonException is handled by the caller, while
    /// I/O errors propagate to the caller's outer catch.
    /// </summary>
    private static async Task<SavedLaserJobReport?> LoadSavedReportAsync(string path, CancellationToken cancellationToken)
    {
        string json = await File.ReadAllTextAsync(path, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<SavedLaserJobReport>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>
    /// Does nothing for a blank or vanished path and ignores every error. A report whose move fails
    /// stays in the pending folder and is picked up again by ProcessPendingReportsAsync.
    /// </summary>
    private static void MoveToSent(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        try
        {
            Directory.CreateDirectory(SentReportsFolder);
            string target = Path.Combine(SentReportsFolder, Path.GetFileName(path));
            // An older file with the same name in sent is deleted first, because File.Move without
            // the overwrite flag fails when the target exists.
            if (File.Exists(target))
                File.Delete(target);
            File.Move(path, target);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Moves an unreadable report into the bad subfolder, replacing any file of the same name
    /// there, and ignores errors. A file left in place is met again on the next run.
    /// </summary>
    private static void TryMoveBadFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;
            string badFolder = Path.Combine(ReportsFolder, "bad");
            Directory.CreateDirectory(badFolder);
            File.Move(path, Path.Combine(badFolder, Path.GetFileName(path)), true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps letters, digits, hyphens and underscores and turns every other character into an
    /// underscore, so job 1/a becomes job_1_a. An empty result falls back to a new job id.
    /// </summary>
    private static string MakeSafeFileToken(string value)
    {
        var sb = new StringBuilder();
        foreach (char c in value)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.Length > 0 ? sb.ToString() : CreateJobId();
    }

    /// <summary>
    /// Returns null, empty or short text unchanged. Longer text is cut to maxLength and a fixed
    /// notice is appended, so the result ends up longer than maxLength.
    /// </summary>
    private static string Trim(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            return value;
        return value.Substring(0, maxLength) + "\n... [troncato: dettaglio completo nel JSON tecnico]";
    }

    /// <summary>
    /// Stored JSON shape for a pending report. A file whose Payload is explicitly null deserializes
    /// with a null Payload despite the initializer, which is why ProcessPendingReportsAsync checks
    /// it.
    /// </summary>
    private sealed class SavedLaserJobReport
    {
        public DateTimeOffset CreatedAtUtc { get; set; }
        public BugReportPayload Payload { get; set; } = new BugReportPayload();
    }
}
