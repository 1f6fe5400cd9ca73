/*
 * Finds interrupted laser jobs saved under a per-user recovery folder and turns one of them into a
 * G-code program that can be resumed. FindNewestCandidate first prunes stale sessions. It then
 * walks the session folders newest first and returns the first one that TryLoadCandidate validates
 * and that is not finished, stopped, superseded or opted out of recovery. TryLoadCandidate checks
 * that both files exist, that the job.gcode hash matches the journal, and that the line count and
 * checkpoint index agree. BuildResumeGCode puts a fixed laser-off and modal-state preamble in
 * front of the raw lines that start at the journal's safe checkpoint. Session folders are written
 * by LaserJobRecoverySession; this class reads them, marks them superseded and deletes them.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mitania
{
    /// <summary>
    /// Individua e ricostruisce un lavoro interrotto usando un G-code già approvato e salvato dal preparatore.
    /// Il ripristino non cerca di ricreare il raggio/laser dal software di taglio: parte sempre da un checkpoint
    /// sicuro registrato prima di una linea in cui il laser era spento.
    /// </summary>
    public static class LaserJobRecoveryService
    {
        /// <summary>
        /// Case-insensitive property matching lets a journal load whatever casing its JSON property
        /// names use.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Every access resolves the folder under local application data, falls back to the temp
        /// path when that is blank, and creates the folder if it is missing, so callers always get
        /// an existing directory.
        /// </summary>
        public static string RootDirectory
        {
            get
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData))
                {
                    localAppData = Path.GetTempPath();
                }

                var directory = Path.Combine(localAppData, "Vectorforge", "Recovery", "LaserJobs");
                Directory.CreateDirectory(directory);
                return directory;
            }
        }

        public static LaserJobRecoveryCandidate? FindNewestCandidate()
        {
            CleanupOldSessions();
            if (!Directory.Exists(RootDirectory))
            {
                return null;
            }

            // Folders are ordered by last write time, newest first, so the most recent acceptable
            // session wins when several interrupted sessions remain.
            foreach (var directory in Directory.EnumerateDirectories(RootDirectory).OrderByDescending(path => Directory.GetLastWriteTimeUtc(path)))
            {
                var candidate = TryLoadCandidate(directory);
                if (candidate == null)
                {
                    continue;
                }

                // Finished, user-stopped and superseded sessions are never offered, even when
                // their files still validate.
                if (candidate.Journal.Completed || candidate.Journal.StoppedByUser || candidate.Journal.Superseded)
                {
                    continue;
                }

                // Sessions recorded without interrupted recovery only journal their progress and
                // are not offered for resuming.
                if (!candidate.Journal.InterruptedRecoveryEnabled)
                {
                    continue;
                }

                return candidate;
            }

            return null;
        }

        /// <summary>
        /// Returns null instead of throwing for any folder that is incomplete, unreadable or
        /// inconsistent, because the catch below swallows every exception.
        /// </summary>
        public static LaserJobRecoveryCandidate? TryLoadCandidate(string directory)
        {
            try
            {
                var journalPath = Path.Combine(directory, "journal.json");
                var gcodePath = Path.Combine(directory, "job.gcode");
                if (!File.Exists(journalPath) || !File.Exists(gcodePath))
                {
                    return null;
                }

                var journalJson = File.ReadAllText(journalPath);
                var journal = JsonSerializer.Deserialize<LaserJobRecoveryJournal>(journalJson, JsonOptions);
                if (journal == null || journal.FormatVersion != 1)
                {
                    return null;
                }

                var gcode = File.ReadAllText(gcodePath);
                // The hash is taken over text with normalized line endings. A job.gcode whose CRLF
                // endings changed still matches, but any change to its content rejects the
                // session.
                var currentHash = ComputeSha256(gcode);
                if (!string.Equals(currentHash, journal.GCodeSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                var lines = LaserJobRecoverySession.ParseExecutableLines(gcode ?? string.Empty);
                // The index may equal the line count, which describes a job with nothing left to
                // run. Values outside 0..count mean the journal does not describe this G-code.
                if (lines.Count != journal.TotalExecutableLines ||
                    journal.SafeResumeLineIndex < 0 ||
                    journal.SafeResumeLineIndex > lines.Count)
                {
                    return null;
                }

                return new LaserJobRecoveryCandidate
                {
                    DirectoryPath = directory,
                    JournalPath = journalPath,
                    GCodePath = gcodePath,
                    Journal = journal,
                    GCode = gcode
                };
            }
            catch
            {
                return null;
            }
        }

        public static string BuildResumeGCode(LaserJobRecoveryCandidate candidate)
        {
            ArgumentNullException.ThrowIfNull(candidate);
            var journal = candidate.Journal;
            if (!candidate.CanOfferResume)
            {
                throw new InvalidOperationException("Il lavoro non dispone di un checkpoint compatibile con la ripresa sicura.");
            }

            var lines = LaserJobRecoverySession.ParseExecutableLines(candidate.GCode);
            // The clamp keeps the index within 0..count whatever the journal holds. An index equal
            // to the count means nothing remains to run, and that case is rejected just below.
            var safeIndex = Math.Clamp(journal.SafeResumeLineIndex, 0, lines.Count);
            if (safeIndex >= lines.Count)
            {
                throw new InvalidOperationException("Il checkpoint registrato è già alla fine del lavoro.");
            }

            // Raw lines are taken from the original text rather than from the parsed list, so
            // comments and the original formatting from the checkpoint onward are kept.
            var rawLines = GetRawLinesFromExecutableIndex(candidate.GCode, safeIndex);
            // The first four lines are comments. The checkpoint is shown 1-based, so safe index 41
            // of 300 lines reads 'riga eseguibile 42 di 300'.
            var prefix = new List<string>
            {
                "; Vectorforge - ripresa guidata di lavoro interrotto",
                "; Lavoro originale: " + SanitizeComment(journal.JobName),
                "; Checkpoint: " + SanitizeComment(journal.SafeCheckpointLabel),
                $"; Ripresa dalla riga eseguibile {safeIndex + 1} di {lines.Count}",
                // Sequenza deliberatamente conservativa: prima tutte le sorgenti vengono spente, poi viene ripristinato
                // lo stato modale minimo registrato all'ultimo checkpoint sicuro raggiunto prima di M5.
                "M5",
                "M9",
                "G17 G40 G94",
                string.Equals(journal.SafeUnitsCommand, "G20", StringComparison.OrdinalIgnoreCase) ? "G20" : "G21",
                NormalizeWorkCoordinate(journal.SafeWorkCoordinate),
                "G90"
            };

            // A zero feed means none was recorded, so no F word is emitted. A feed of 1200.5 is
            // written as F1200.5 with invariant culture, so the decimal separator is always a dot.
            if (journal.SafeFeedRate > 0)
            {
                prefix.Add("F" + journal.SafeFeedRate.ToString("0.###", CultureInfo.InvariantCulture));
            }

            // Air assist is turned back on only when the checkpoint recorded M7 or M8, because M9
            // was already emitted above.
            var safeAirAssist = NormalizeAirAssist(journal.SafeAirAssistCommand);
            if (safeAirAssist != "M9")
            {
                prefix.Add(safeAirAssist);
            }

            prefix.AddRange(rawLines);
            return string.Join(Environment.NewLine, prefix);
        }

        /// <summary>
        /// Maps an executable-line index back to a position in the raw text and returns every raw
        /// line from there to the end. Lines count as executable by the same rules as
        /// ParseExecutableLines. Once the requested number of executable lines has been passed, a
        /// non-blank comment also becomes the start, so a '; Layer' comment just before the
        /// checkpoint is kept. For 'G21', '; Layer 2', 'M3 S100' and index 1, the result starts at
        /// '; Layer 2'. Past the last executable line the result is empty.
        /// </summary>
        private static List<string> GetRawLinesFromExecutableIndex(string gcode, int executableStartIndex)
        {
            // Uses the same line-ending normalization as ComputeSha256, so the split matches the
            // text that was hashed.
            var lines = (gcode ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var executableIndex = 0;
            // Stays at Length, meaning not found, unless the loop finds the start.
            var startRawIndex = lines.Length;

            for (var i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();
                var executable = trimmed.Length > 0 &&
                                 !trimmed.StartsWith(";", StringComparison.Ordinal) &&
                                 !(trimmed.StartsWith("(", StringComparison.Ordinal) && trimmed.EndsWith(")", StringComparison.Ordinal));
                if (!executable)
                {
                    if (executableIndex == executableStartIndex && trimmed.Length > 0)
                    {
                        startRawIndex = i;
                        break;
                    }

                    continue;
                }

                if (executableIndex == executableStartIndex)
                {
                    startRawIndex = i;
                    break;
                }

                executableIndex++;
            }

            if (startRawIndex >= lines.Length)
            {
                return new List<string>();
            }

            return lines.Skip(startRawIndex).ToList();
        }

        /// <summary>
        /// Removes the whole session folder recursively. Any failure is ignored, so a folder that
        /// is in use never blocks the caller.
        /// </summary>
        public static void DeleteCandidate(LaserJobRecoveryCandidate? candidate)
        {
            if (candidate == null || string.IsNullOrWhiteSpace(candidate.DirectoryPath))
            {
                return;
            }

            try
            {
                if (Directory.Exists(candidate.DirectoryPath))
                {
                    Directory.Delete(candidate.DirectoryPath, true);
                }
            }
            catch
            {
                // Nessuna azione sul laser o sul G-code: il file diagnostico resta rimovibile al riavvio successivo.
            }
        }

        /// <summary>
        /// Flags the session so that FindNewestCandidate skips it and the next CleanupOldSessions
        /// deletes it. The in-memory journal is changed as well, so the caller's candidate carries
        /// the flag even if the write fails.
        /// </summary>
        public static void MarkCandidateSuperseded(LaserJobRecoveryCandidate? candidate)
        {
            if (candidate == null)
            {
                return;
            }

            try
            {
                candidate.Journal.Superseded = true;
                candidate.Journal.LastStatus = "Sostituito da una nuova ripresa";
                candidate.Journal.UpdatedAtUtc = DateTimeOffset.UtcNow;
                var json = JsonSerializer.Serialize(candidate.Journal, new JsonSerializerOptions { WriteIndented = true });
                WriteTextAtomically(candidate.JournalPath, json);
            }
            catch
            {
                // Best effort: la nuova sessione resta comunque più recente e avrà la precedenza all'avvio.
            }
        }

        /// <summary>
        /// Deletes session folders that are finished, stopped, superseded or idle for more than 14
        /// days. excludeDirectory is compared by full path, ignoring case, and protects the session
        /// being started. A folder whose journal or G-code cannot be loaded is judged only by its
        /// last write time; a loadable one is judged by its journal flags and UpdatedAtUtc. Every
        /// failure, for one folder or for the whole pass, is swallowed.
        /// </summary>
        internal static void CleanupOldSessions(string? excludeDirectory = null)
        {
            try
            {
                if (!Directory.Exists(RootDirectory))
                {
                    return;
                }

                var cutoff = DateTime.UtcNow.AddDays(-14);
                foreach (var directory in Directory.EnumerateDirectories(RootDirectory))
                {
                    if (!string.IsNullOrWhiteSpace(excludeDirectory) &&
                        string.Equals(Path.GetFullPath(directory), Path.GetFullPath(excludeDirectory), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The lenient loader skips the version, hash and line-count checks. A session
                    // that would fail validation is still judged by its journal flags and age, as
                    // long as both files can be read and parsed.
                    var candidate = TryLoadCandidateWithoutCleanup(directory);
                    var lastWrite = Directory.GetLastWriteTimeUtc(directory);
                    // With the cutoff 14 days back, a folder without a loadable journal last
                    // written 20 days ago is deleted. A loadable journal updated 3 days ago
                    // survives unless it is completed, stopped or superseded.
                    var shouldDelete = candidate == null
                        ? lastWrite < cutoff
                        : candidate.Journal.Completed ||
                          candidate.Journal.StoppedByUser ||
                          candidate.Journal.Superseded ||
                          candidate.Journal.UpdatedAtUtc.UtcDateTime < cutoff;
                    if (shouldDelete)
                    {
                        try
                        {
                            Directory.Delete(directory, true);
                        }
                        catch
                        {
                            // Directory temporaneamente in uso o senza permesso: verrà riproposta al prossimo controllo.
                        }
                    }
                }
            }
            catch
            {
                // Pulizia best-effort.
            }
        }

        /// <summary>
        /// Loads both files without any consistency check. It is used only by cleanup, where only
        /// the journal flags and the timestamp matter.
        /// </summary>
        private static LaserJobRecoveryCandidate? TryLoadCandidateWithoutCleanup(string directory)
        {
            try
            {
                var journalPath = Path.Combine(directory, "journal.json");
                var gcodePath = Path.Combine(directory, "job.gcode");
                if (!File.Exists(journalPath) || !File.Exists(gcodePath))
                {
                    return null;
                }

                var journal = JsonSerializer.Deserialize<LaserJobRecoveryJournal>(File.ReadAllText(journalPath), JsonOptions);
                if (journal == null)
                {
                    return null;
                }

                return new LaserJobRecoveryCandidate
                {
                    DirectoryPath = directory,
                    JournalPath = journalPath,
                    GCodePath = gcodePath,
                    Journal = journal,
                    GCode = File.ReadAllText(gcodePath)
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes to a uniquely named temp file next to the target, then swaps it in with
        /// File.Replace, so the target holds either the old or the new full content. If Replace
        /// fails, the target is deleted (errors ignored) and the temp file is moved over it. Text
        /// is written as UTF-8 without a byte order mark.
        /// </summary>
        private static void WriteTextAtomically(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppContext.BaseDirectory);
            var temporaryPath = path + ".tmp." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporaryPath, text ?? string.Empty, new System.Text.UTF8Encoding(false));
            if (File.Exists(path))
            {
                try
                {
                    File.Replace(temporaryPath, path, null, ignoreMetadataErrors: true);
                }
                catch
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }

                    File.Move(temporaryPath, path, true);
                }
            }
            else
            {
                File.Move(temporaryPath, path, true);
            }
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 bytes after CRLF and lone CR are turned
        /// into LF. The journal's GCodeSha256 is compared against this value.
        /// </summary>
        internal static string ComputeSha256(string? value)
        {
            var normalized = (value ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
        }

        /// <summary>
        /// Keeps journal text on a single G-code comment line: line breaks become spaces and
        /// semicolons become commas, so 'Lid; v2\nback' becomes 'Lid, v2 back'.
        /// </summary>
        private static string SanitizeComment(string? value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace(";", ",").Trim();
        }

        /// <summary>
        /// Accepts only G54 to G59 after trimming and upper-casing, so ' g55' gives 'G55'. Anything
        /// else, including null or G53, falls back to G54.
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
        /// M7 and M8 are kept in any case and returned upper-cased. Null or any other value becomes
        /// M9, air assist off.
        /// </summary>
        private static string NormalizeAirAssist(string? value)
        {
            if (string.Equals(value, "M7", StringComparison.OrdinalIgnoreCase))
            {
                return "M7";
            }

            return string.Equals(value, "M8", StringComparison.OrdinalIgnoreCase) ? "M8" : "M9";
        }
    }
}
