/*
 * Journals a laser job while it streams so that an interrupted run can later be resumed from a
 * safe point. Start normalizes the G-code, saves it with an initial journal in a session folder,
 * and precomputes safe checkpoints at layer boundaries where the laser is off. During the run,
 * progress, reached checkpoints, pause, failure, stop, completion and supersede calls all change
 * one shared journal under a lock and persist it atomically. A stop, a completion, or a failure
 * before any line was sent deletes the folder, and Dispose turns later calls into no-ops.
 * LaserJobRecoveryService reads these folders back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mitania
{
    /// <summary>
    /// Journaliza l'emissione reale, in ordine, delle sole righe G-code eseguibili già serializzato.
    /// Il file GCODE salvato è identico a quello inviato; non vengono conservate immagini o snapshot del laser.
    /// </summary>
    public sealed class LaserJobRecoverySession : IDisposable
    {
        /// <summary>
        /// Serializes every read and change of _journal and of the two persistence counters below.
        /// </summary>
        private readonly object _sync = new();
        private readonly string _directoryPath;
        private readonly string _journalPath;
        private readonly string _gcodePath;
        /// <summary>
        /// Precomputed in Start; the list is empty when interrupted recovery is disabled.
        /// </summary>
        private readonly List<LaserJobSafeCheckpointInfo> _checkpoints;
        /// <summary>
        /// Minimum number of newly confirmed lines between periodic journal writes, clamped to
        /// 1..1000 in the constructor.
        /// </summary>
        private readonly int _updateEveryLines;
        private LaserJobRecoveryJournal _journal;
        /// <summary>
        /// Confirmed-line count and report time at the last write. UpdateProgress measures both of
        /// its throttling thresholds from these two fields.
        /// </summary>
        private int _lastPersistedConfirmedLines;
        private DateTimeOffset _lastPersistedAtUtc = DateTimeOffset.UtcNow;
        /// <summary>
        /// Set by Dispose; every public mutator returns early once it is true.
        /// </summary>
        private bool _disposed;

        private LaserJobRecoverySession(
            string directoryPath,
            string journalPath,
            string gcodePath,
            LaserJobRecoveryJournal journal,
            List<LaserJobSafeCheckpointInfo> checkpoints,
            int updateEveryLines)
        {
            _directoryPath = directoryPath;
            _journalPath = journalPath;
            _gcodePath = gcodePath;
            _journal = journal;
            _checkpoints = checkpoints;
            _updateEveryLines = Math.Clamp(updateEveryLines, 1, 1000);
        }

        public IReadOnlyList<LaserJobSafeCheckpointInfo> Checkpoints => _checkpoints;
        public bool RequiresPhysicalCompletionWait => _journal.InterruptedRecoveryEnabled;

        public bool HasSentAnyLine
        {
            get
            {
                lock (_sync)
                {
                    return _journal.SentLines > 0;
                }
            }
        }

        public string DirectoryPath => _directoryPath;
        public string JobId => _journal.JobId;

        public static LaserJobRecoverySession? Start(LaserJobRecoveryContext context, string gcode)
        {
            ArgumentNullException.ThrowIfNull(context);
            if (!context.JournalEnabled || string.IsNullOrWhiteSpace(gcode))
            {
                return null;
            }

            // A supplied job id is made safe for use as a file name. Reusing an id points at the
            // same folder, and its files are overwritten.
            var jobId = string.IsNullOrWhiteSpace(context.JobId)
                ? "job_" + Guid.NewGuid().ToString("N")
                : SanitizeFileName(context.JobId);
            var directory = Path.Combine(LaserJobRecoveryService.RootDirectory, jobId);
            Directory.CreateDirectory(directory);
            var journalPath = Path.Combine(directory, "journal.json");
            var gcodePath = Path.Combine(directory, "job.gcode");

            // Normalizing before hashing and saving keeps job.gcode, its digest and its line count
            // consistent with what LaserJobRecoveryService recomputes on load.
            var normalized = NormalizeLineEndings(gcode);
            var lines = ParseExecutableLines(normalized);
            var checkpoints = context.InterruptedRecoveryEnabled
                ? BuildSafeCheckpoints(normalized, lines.Count)
                : new List<LaserJobSafeCheckpointInfo>();

            var journal = new LaserJobRecoveryJournal
            {
                JobId = jobId,
                JobName = context.JobName,
                ProjectPath = context.ProjectPath,
                MachineProfile = context.MachineProfile,
                ConnectionDisplayName = context.ConnectionDisplayName,
                StartMode = context.StartMode,
                StartAnchor = context.StartAnchor,
                WorkCoordinate = NormalizeWorkCoordinate(context.WorkCoordinate),
                UseAbsoluteCoordinates = context.UseAbsoluteCoordinates,
                RotaryEnabled = context.RotaryEnabled,
                HasCustomGCode = context.HasCustomGCode,
                InterruptedRecoveryEnabled = context.InterruptedRecoveryEnabled,
                VectorforgeVersion = context.VectorforgeVersion,
                EstimatedTotalSeconds = Math.Max(0, context.EstimatedTotalSeconds),
                GCodeSha256 = ComputeSha256(normalized),
                StartedAtUtc = DateTimeOffset.UtcNow,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                TotalExecutableLines = lines.Count,
                SafeResumeLineIndex = 0,
                SafeCheckpointLabel = "Inizio lavoro",
                SafeWorkCoordinate = NormalizeWorkCoordinate(context.WorkCoordinate),
                SafeUnitsCommand = "G21",
                SafeAirAssistCommand = "M9",
                LastStatus = "Preparato"
            };

            // The G-code is written before the journal, so a crash between the two writes leaves a
            // folder without journal.json, which TryLoadCandidate rejects.
            WriteTextAtomically(gcodePath, normalized);
            WriteJournalAtomically(journalPath, journal);
            LaserJobRecoveryService.CleanupOldSessions(directory);
            return new LaserJobRecoverySession(directory, journalPath, gcodePath, journal, checkpoints, context.JournalUpdateEveryLines);
        }

        /// <summary>
        /// Counters only move forward through Math.Max, so a late or out-of-order report cannot
        /// lower them. The journal is written when the last executable line is confirmed. It is
        /// also written when at least _updateEveryLines new lines are confirmed and at least 2
        /// seconds have passed since the last write. With 50 lines and the last write at 100 lines
        /// and 10.0 s, a report of 160 at 11.0 s only updates memory, while 170 at 12.5 s writes.
        /// </summary>
        public void UpdateProgress(LaserJobProgressInfo progress)
        {
            if (progress == null)
            {
                return;
            }

            lock (_sync)
            {
                if (_disposed || _journal.Completed || _journal.StoppedByUser)
                {
                    return;
                }

                _journal.SentLines = Math.Max(_journal.SentLines, progress.SentLines);
                _journal.ConfirmedLines = Math.Max(_journal.ConfirmedLines, progress.ConfirmedLines);
                // The position is stored as text with invariant formatting, for example 'X12.5 Y3
                // F1500'.
                _journal.LastKnownPosition = $"X{progress.CurrentX.ToString("0.###", CultureInfo.InvariantCulture)} Y{progress.CurrentY.ToString("0.###", CultureInfo.InvariantCulture)} F{progress.CurrentFeed.ToString("0.###", CultureInfo.InvariantCulture)}";
                _journal.LastStatus = _journal.Paused ? "In pausa" : "In lavorazione";
                _journal.UpdatedAtUtc = DateTimeOffset.UtcNow;

                var needsPeriodicWrite = (progress.ConfirmedLines - _lastPersistedConfirmedLines) >= _updateEveryLines
                                         && (progress.RecordedAtUtc - _lastPersistedAtUtc) >= TimeSpan.FromSeconds(2);
                if (progress.ConfirmedLines >= _journal.TotalExecutableLines || needsPeriodicWrite)
                {
                    PersistLocked();
                    _lastPersistedConfirmedLines = progress.ConfirmedLines;
                    _lastPersistedAtUtc = progress.RecordedAtUtc;
                }
            }
        }

        /// <summary>
        /// A checkpoint before the current safe index is ignored, so the safe point never moves
        /// backward; one at the same index replaces the recorded state. Each accepted checkpoint is
        /// written at once and resets the periodic-write counters.
        /// </summary>
        public void MarkSafeCheckpoint(LaserJobSafeCheckpointInfo checkpoint, int confirmedLines)
        {
            ArgumentNullException.ThrowIfNull(checkpoint);
            lock (_sync)
            {
                if (_disposed || _journal.Completed || _journal.StoppedByUser)
                {
                    return;
                }

                if (checkpoint.ResumeLineIndex < _journal.SafeResumeLineIndex)
                {
                    return;
                }

                // Clamped to 0..TotalExecutableLines, the same range that TryLoadCandidate
                // accepts.
                _journal.SafeResumeLineIndex = Math.Clamp(checkpoint.ResumeLineIndex, 0, _journal.TotalExecutableLines);
                _journal.SafeCheckpointLabel = string.IsNullOrWhiteSpace(checkpoint.Label) ? "Checkpoint sicuro" : checkpoint.Label;
                _journal.SafeWorkCoordinate = NormalizeWorkCoordinate(checkpoint.WorkCoordinate);
                // Any units value other than G20 is recorded as G21, and the feed is never stored
                // as negative.
                _journal.SafeUnitsCommand = string.Equals(checkpoint.UnitsCommand, "G20", StringComparison.OrdinalIgnoreCase) ? "G20" : "G21";
                _journal.SafeFeedRate = Math.Max(0, checkpoint.FeedRate);
                _journal.SafeAirAssistCommand = NormalizeAirAssist(checkpoint.AirAssistCommand);
                _journal.ConfirmedLines = Math.Max(_journal.ConfirmedLines, confirmedLines);
                _journal.LastStatus = "Checkpoint sicuro registrato";
                _journal.UpdatedAtUtc = DateTimeOffset.UtcNow;
                PersistLocked();
                _lastPersistedConfirmedLines = _journal.ConfirmedLines;
                _lastPersistedAtUtc = _journal.UpdatedAtUtc;
            }
        }

        /// <summary>
        /// Pause changes are written immediately, so a restart sees the paused state and message.
        /// </summary>
        public void MarkPauseState(bool paused, string message = "")
        {
            lock (_sync)
            {
                if (_disposed || _journal.Completed || _journal.StoppedByUser)
                {
                    return;
                }

                _journal.Paused = paused;
                _journal.LastStatus = paused ? "In pausa" : "In lavorazione";
                _journal.LastMessage = message ?? string.Empty;
                _journal.UpdatedAtUtc = DateTimeOffset.UtcNow;
                PersistLocked();
            }
        }

        /// <summary>
        /// When no line was sent there is nothing to resume, so the journal is flagged as
        /// user-stopped, which keeps it from being offered and marks it for cleanup, and the folder
        /// is deleted. Otherwise the journal stays as an interrupted session for
        /// FindNewestCandidate.
        /// </summary>
        public void MarkFailed(string message)
        {
            var deleteWithoutMeasurableProgress = false;
            lock (_sync)
            {
                if (_disposed || _journal.Completed || _journal.StoppedByUser)
                {
                    return;
                }

                _journal.Paused = false;
                _journal.LastStatus = _journal.SentLines <= 0 ? "Non avviato" : "Interrotto";
                _journal.LastMessage = message ?? string.Empty;
                _journal.UpdatedAtUtc = DateTimeOffset.UtcNow;
                deleteWithoutMeasurableProgress = _journal.SentLines <= 0;
                if (deleteWithoutMeasurableProgress)
                {
                    _journal.StoppedByUser = true;
                }
                PersistLocked();
            }

            if (deleteWithoutMeasurableProgress)
            {
                DeleteDirectoryBestEffort(_directoryPath);
            }
        }

        /// <summary>
        /// Runs even after completion or a failure. The journal is written before the folder is
        /// deleted, so if deletion fails the stopped flag still keeps the session from being
        /// offered.
        /// </summary>
        public void MarkStoppedByUser()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _journal.Paused = false;
                _journal.StoppedByUser = true;
                _journal.LastStatus = "Arrestato volontariamente";
                _journal.UpdatedAtUtc = DateTimeOffset.UtcNow;
                PersistLocked();
            }

            DeleteDirectoryBestEffort(_directoryPath);
        }

        /// <summary>
        /// Sets confirmed lines and the safe index to the total, so a journal left behind describes
        /// a job with nothing to resume. The folder is then deleted.
        /// </summary>
        public void Complete()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _journal.Paused = false;
                _journal.Completed = true;
                _journal.ConfirmedLines = _journal.TotalExecutableLines;
                _journal.SafeResumeLineIndex = _journal.TotalExecutableLines;
                _journal.LastStatus = "Completato";
                _journal.UpdatedAtUtc = DateTimeOffset.UtcNow;
                PersistLocked();
            }

            DeleteDirectoryBestEffort(_directoryPath);
        }

        /// <summary>
        /// Flags this session so the service stops offering it and cleanup removes it; unlike stop
        /// and completion, the folder is not deleted here.
        /// </summary>
        public void MarkSuperseded()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _journal.Superseded = true;
                _journal.LastStatus = "Sostituito da una nuova ripresa";
                _journal.UpdatedAtUtc = DateTimeOffset.UtcNow;
                PersistLocked();
            }
        }

        /// <summary>
        /// Called with _sync held. Write errors are swallowed, so the in-memory journal can be
        /// ahead of the file until a later write succeeds.
        /// </summary>
        private void PersistLocked()
        {
            try
            {
                WriteJournalAtomically(_journalPath, _journal);
            }
            catch
            {
                // Il journaling non deve mai fermare una lavorazione in corso.
            }
        }

        /// <summary>
        /// Neither finalizes nor deletes anything. It only stops further updates, so the folder
        /// keeps its last persisted state.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// Each line is trimmed. Blank lines, lines starting with ';' and lines wholly wrapped in
        /// parentheses are skipped, while inline comments stay in the returned text.
        /// TotalExecutableLines and SafeResumeLineIndex refer to the count and indices of this
        /// list.
        /// </summary>
        internal static List<string> ParseExecutableLines(string gcode)
        {
            var lines = new List<string>();
            using var reader = new StringReader(gcode ?? string.Empty);
            string? raw;
            while ((raw = reader.ReadLine()) != null)
            {
                var trimmed = raw.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith(";", StringComparison.Ordinal))
                {
                    continue;
                }

                if (trimmed.StartsWith("(", StringComparison.Ordinal) && trimmed.EndsWith(")", StringComparison.Ordinal))
                {
                    continue;
                }

                lines.Add(trimmed);
            }

            return lines;
        }

        /// <summary>
        /// Scans the G-code once, tracking work coordinate, units, air assist, feed and whether the
        /// laser is on. It records a checkpoint whenever a '; Layer ' comment has been seen and the
        /// laser is off. A checkpoint's index is the number of executable lines before it, so it
        /// names the first line to run on resume.
        /// </summary>
        private static List<LaserJobSafeCheckpointInfo> BuildSafeCheckpoints(string gcode, int executableCount)
        {
            var output = new List<LaserJobSafeCheckpointInfo>
            {
                new LaserJobSafeCheckpointInfo
                {
                    // Index 0 is always a valid restart from the beginning, with default modal
                    // state.
                    ResumeLineIndex = 0,
                    Label = "Inizio lavoro",
                    WorkCoordinate = "G54",
                    UnitsCommand = "G21",
                    AirAssistCommand = "M9"
                }
            };

            var executableIndex = 0;
            var safeIndex = 0;
            var laserOff = true;
            var label = "Inizio lavoro";
            var workCoordinate = "G54";
            var units = "G21";
            var airAssist = "M9";
            var feedRate = 0.0;
            var hasLayerBoundary = false;
            foreach (var rawLine in NormalizeLineEndings(gcode).Split('\n'))
            {
                var trimmed = rawLine.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                if (trimmed.StartsWith(";", StringComparison.Ordinal))
                {
                    if (trimmed.StartsWith("; Layer ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Drops the leading '; ', so '; Layer 3 - Cut' gives the label 'Layer 3 -
                        // Cut'.
                        label = trimmed[2..].Trim();
                        hasLayerBoundary = true;
                    }
                    else if (trimmed.StartsWith("; Custom G-code", StringComparison.OrdinalIgnoreCase))
                    {
                        // A custom G-code comment only renames the next checkpoint and does not
                        // open a boundary.
                        label = trimmed[2..].Trim();
                    }

                    // Checked on every comment line, not only the layer comment. If the laser was
                    // still on at the layer comment, the pending boundary is taken at the first
                    // later comment seen after M5. Example: 'G21', 'M5', '; Layer 2', 'M3 S500'
                    // gives a checkpoint at index 2 labelled 'Layer 2' with units G21.
                    if (hasLayerBoundary && laserOff && executableIndex > safeIndex)
                    {
                        output.Add(new LaserJobSafeCheckpointInfo
                        {
                            ResumeLineIndex = executableIndex,
                            Label = label,
                            WorkCoordinate = workCoordinate,
                            UnitsCommand = units,
                            FeedRate = feedRate,
                            AirAssistCommand = airAssist
                        });
                        safeIndex = executableIndex;
                        hasLayerBoundary = false;
                    }

                    continue;
                }

                if (trimmed.StartsWith("(", StringComparison.Ordinal) && trimmed.EndsWith(")", StringComparison.Ordinal))
                {
                    continue;
                }

                var withoutComments = StripInlineComments(trimmed);
                var code = withoutComments.ToUpperInvariant();
                // Counted before the modal updates, so the state captured at a later checkpoint
                // includes everything on this line.
                executableIndex++;

                // Only one work coordinate is taken per line; if several appear, the first of
                // G54..G59 in that order wins.
                if (ContainsCommand(code, "G54")) workCoordinate = "G54";
                else if (ContainsCommand(code, "G55")) workCoordinate = "G55";
                else if (ContainsCommand(code, "G56")) workCoordinate = "G56";
                else if (ContainsCommand(code, "G57")) workCoordinate = "G57";
                else if (ContainsCommand(code, "G58")) workCoordinate = "G58";
                else if (ContainsCommand(code, "G59")) workCoordinate = "G59";
                // When both units appear on one line G21 wins, because it is checked last; in the
                // same way M9 beats M8, which beats M7.
                if (ContainsCommand(code, "G20")) units = "G20";
                if (ContainsCommand(code, "G21")) units = "G21";
                if (ContainsCommand(code, "M7")) airAssist = "M7";
                if (ContainsCommand(code, "M8")) airAssist = "M8";
                if (ContainsCommand(code, "M9")) airAssist = "M9";

                // F must start the line or follow whitespace, so 'G1 X5 F1200' sets 1200 while 'G1
                // X5F1200' leaves the feed unchanged. A negative value is stored as 0.
                var feedMatch = Regex.Match(code, @"(?:^|\s)F\s*([-+]?(?:\d+(?:\.\d*)?|\.\d+))", RegexOptions.CultureInvariant);
                if (feedMatch.Success &&
                    double.TryParse(feedMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedFeed))
                {
                    feedRate = Math.Max(0, parsedFeed);
                }

                if (ContainsCommand(code, "M3") || ContainsCommand(code, "M4"))
                {
                    laserOff = false;
                }
                // Checked after M3/M4, so a line containing both ends with the laser considered
                // off.
                if (ContainsCommand(code, "M5"))
                {
                    laserOff = true;
                }
            }

            // Drops indices at or past the end, where nothing would remain to run, keeps the last
            // checkpoint for any repeated index, and sorts by index. For G-code with no executable
            // lines even the start checkpoint is dropped and the list is empty.
            return output
                .Where(checkpoint => checkpoint.ResumeLineIndex >= 0 && checkpoint.ResumeLineIndex < executableCount)
                .GroupBy(checkpoint => checkpoint.ResumeLineIndex)
                .Select(group => group.Last())
                .OrderBy(checkpoint => checkpoint.ResumeLineIndex)
                .ToList();
        }

        /// <summary>
        /// Removes parenthesized comments and everything from the first ';', so 'G1 X5 (move) F300
        /// ; fast' becomes 'G1 X5   F300'.
        /// </summary>
        private static string StripInlineComments(string line)
        {
            var withoutRoundBrackets = Regex.Replace(line ?? string.Empty, @"\([^)]*\)", " ");
            var semicolon = withoutRoundBrackets.IndexOf(';');
            return semicolon >= 0 ? withoutRoundBrackets[..semicolon].Trim() : withoutRoundBrackets.Trim();
        }

        /// <summary>
        /// Matches a command as a whole word: no letter or digit before it and no digit after it.
        /// So 'M3' matches 'M3 S1000' but not 'M30', and 'G21' does not match 'G210'.
        /// </summary>
        private static bool ContainsCommand(string code, string command)
        {
            return Regex.IsMatch(code, @"(?<![A-Z0-9])" + Regex.Escape(command) + @"(?![0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_'. If nothing usable
        /// remains, a freshly generated id is used.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            var safe = value.Trim();
            foreach (var bad in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(bad, '_');
            }

            return string.IsNullOrWhiteSpace(safe) ? "job_" + Guid.NewGuid().ToString("N") : safe;
        }

        private static string NormalizeLineEndings(string value) => (value ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');

        /// <summary>
        /// Same rule as in the service: only G54..G59 survive, and anything else becomes G54.
        /// </summary>
        private static string NormalizeWorkCoordinate(string? value)
        {
            var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (!Regex.IsMatch(normalized, @"^G5[4-9]$", RegexOptions.IgnoreCase))
            {
                return "G54";
            }

            return normalized;
        }

        /// <summary>
        /// Same mapping as in the service: M7 and M8 are kept, and everything else becomes M9.
        /// </summary>
        private static string NormalizeAirAssist(string? value)
        {
            if (string.Equals(value, "M7", StringComparison.OrdinalIgnoreCase))
            {
                return "M7";
            }

            return string.Equals(value, "M8", StringComparison.OrdinalIgnoreCase) ? "M8" : "M9";
        }

        /// <summary>
        /// Hashes the text as given, without normalizing line endings. Start passes text that is
        /// already normalized, which yields the same digest that
        /// LaserJobRecoveryService.ComputeSha256 computes on load.
        /// </summary>
        private static string ComputeSha256(string value)
        {
            var data = Encoding.UTF8.GetBytes(value ?? string.Empty);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
        }

        private static void WriteJournalAtomically(string path, LaserJobRecoveryJournal journal)
        {
            var json = JsonSerializer.Serialize(journal, new JsonSerializerOptions { WriteIndented = true });
            WriteTextAtomically(path, json);
        }

        /// <summary>
        /// Same temp-file-and-replace scheme as in LaserJobRecoveryService, except that a failing
        /// delete in the fallback path propagates. PersistLocked swallows such errors, while Start
        /// passes them to its caller.
        /// </summary>
        private static void WriteTextAtomically(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppContext.BaseDirectory);
            var temporaryPath = path + ".tmp." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporaryPath, text ?? string.Empty, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                try
                {
                    File.Replace(temporaryPath, path, null, ignoreMetadataErrors: true);
                }
                catch
                {
                    File.Delete(path);
                    File.Move(temporaryPath, path, true);
                }
            }
            else
            {
                File.Move(temporaryPath, path, true);
            }
        }

        /// <summary>
        /// Deletes recursively and ignores any error. Every caller flags the journal first, so a
        /// folder left behind is removed by a later CleanupOldSessions pass if that flag was
        /// written.
        /// </summary>
        private static void DeleteDirectoryBestEffort(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch
            {
                // I file di ripristino possono essere rimossi manualmente se il sistema li mantiene temporaneamente in uso.
            }
        }
    }
}
