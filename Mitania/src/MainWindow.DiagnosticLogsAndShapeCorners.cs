/*
 * Handles two separate concerns of the main window: housekeeping for undo history and diagnostic
 * logs, and the geometry of per-corner rounding, chamfering and inverted corners on rectangles and
 * closed polylines. The log cleanup is started in the background when preferences are applied, and
 * it can also be run on demand after the user confirms; both paths go through one routine that
 * deletes first by age and then by folder size. For corners, a polyline's points are normalized,
 * each corner's effective value is resolved from the per-corner lists or from the shared radius,
 * and the results are turned into treatments (setback points, arc center, radius and sweep). The
 * geometry builders and the point flattener all consume those treatments in the same incoming,
 * corner, outgoing, next-incoming order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Mitania.Localization;

using SysPath = System.IO.Path;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Caps the undo stack at the configured number of states, keeping the most recent ones; a
        /// limit of zero or less means no cap.
        /// </summary>
        private void TrimUndoHistoryToConfiguredLimit()
        {
            int maximumStates = GetMaximumUndoStates();
            if (maximumStates <= 0 || _undoStack.Count <= maximumStates)
            {
                return;
            }

            // Enumerating a Stack yields the top (newest) first, so Take keeps the newest states,
            // and Reverse makes the pushes below rebuild them with the newest back on top.
            // Example: stack top-to-bottom [E,D,C,B,A] with limit 3 keeps [E,D,C], reversed to
            // [C,D,E], and pushing gives top-to-bottom [E,D,C].
            WorkspaceSnapshot[] retainedSnapshots = _undoStack
                .Take(maximumStates)
                .Reverse()
                .ToArray();
            _undoStack.Clear();
            foreach (WorkspaceSnapshot snapshot in retainedSnapshots)
            {
                _undoStack.Push(snapshot);
            }
        }

        private void InitializeExtendedSettingsRuntime()
        {
            if (_appConfig.Preferences.AutomaticDiagnosticLogCleanup)
            {
                // Fire-and-forget: the result is discarded and any exception thrown inside the
                // task is not observed here.
                _ = Task.Run(() => CleanupDiagnosticLogsInternal());
            }
        }

        private void ApplyExtendedRuntimePreferences()
        {
            // The undo trim runs after the recovery preferences are applied, so a newly lowered
            // undo limit takes effect at once instead of at the next push.
            ApplyProjectRecoveryPreferences();
            TrimUndoHistoryToConfiguredLimit();
            if (_appConfig.Preferences.AutomaticDiagnosticLogCleanup)
            {
                _ = Task.Run(() => CleanupDiagnosticLogsInternal());
            }
        }

        private static string GetVectorforgeLocalDataDirectory()
        {
            string localData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            // If the local application data folder cannot be resolved, the temp folder is used, so
            // the recovery and log paths built from this are never rooted at an empty string.
            if (string.IsNullOrWhiteSpace(localData))
            {
                localData = SysPath.GetTempPath();
            }

            return SysPath.Combine(localData, "Vectorforge");
        }

        private string GetProjectRecoverySettingsDirectory()
        {
            string directory = SysPath.Combine(
                GetVectorforgeLocalDataDirectory(),
                "Recovery",
                "Sessions");
            // Creating the directory before returning lets callers open or enumerate it without
            // their own existence check; it throws if the path cannot be created.
            Directory.CreateDirectory(directory);
            return directory;
        }

        private static string GetDiagnosticLogsSettingsDirectory()
        {
            string directory = SysPath.Combine(
                GetVectorforgeLocalDataDirectory(),
                "Logs");
            Directory.CreateDirectory(directory);
            return directory;
        }

        private static void OpenFolderWithShell(string directory)
        {
            // The folder is created first because the shell cannot open a path that does not
            // exist; UseShellExecute hands the directory to the OS default handler for folders
            // instead of trying to run it as a program.
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo
            {
                FileName = directory,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Any failure in creating or opening the folder is shown as a warning owned by the given
        /// window rather than propagated.
        /// </summary>
        private void OpenProjectRecoverySettingsFolder(Window owner)
        {
            try
            {
                OpenFolderWithShell(GetProjectRecoverySettingsDirectory());
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(
                    owner,
                    Loc.F("Dynamic.131", $"Non sono riuscito ad aprire la cartella delle copie automatiche.\n\n{ex.Message}"),
                    "File e autosalvataggio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void OpenDiagnosticLogsSettingsFolder(Window owner)
        {
            try
            {
                OpenFolderWithShell(GetDiagnosticLogsSettingsDirectory());
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(
                    owner,
                    Loc.F("Dynamic.132", $"Non sono riuscito ad aprire la cartella dei log.\n\n{ex.Message}"),
                    "Diagnostica",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Manual counterpart of the background cleanup: it asks for confirmation (defaulting to
        /// No), runs the same routine synchronously on the caller's thread and reports how many
        /// files and bytes were removed.
        /// </summary>
        private void CleanupDiagnosticLogsNow(Window owner)
        {
            MessageBoxResult confirmation = LocalizedMessageBox.Show(
                owner,
                "Eliminare ora i log più vecchi dei limiti impostati?\n\nI file recenti vengono mantenuti.",
                "Pulizia log",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                DiagnosticLogCleanupResult result = CleanupDiagnosticLogsInternal();
                // A zero count gets its own message; otherwise the freed size is formatted by
                // FormatByteSize.
                LocalizedMessageBox.Show(
                    owner,
                    result.DeletedFiles == 0
                        ? "Nessun log da eliminare con i limiti attuali."
                        : $"Pulizia completata.\n\nFile eliminati: {result.DeletedFiles}\nSpazio liberato: {FormatByteSize(result.DeletedBytes)}",
                    "Pulizia log",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(
                    owner,
                    Loc.F("Dynamic.133", $"La pulizia dei log non è riuscita.\n\n{ex.Message}"),
                    "Pulizia log",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Deletes log files in two phases and then prunes empty subfolders. Phase one removes
        /// every file older than the retention window; phase two removes the oldest survivors until
        /// the folder total fits under the size cap. Files that cannot be read or deleted are
        /// skipped silently, so the result counts only what was actually removed.
        /// </summary>
        private DiagnosticLogCleanupResult CleanupDiagnosticLogsInternal()
        {
            string directory = GetDiagnosticLogsSettingsDirectory();
            if (!Directory.Exists(directory))
            {
                return new DiagnosticLogCleanupResult(0, 0L);
            }

            // Retention is clamped to 1..3650 days, so a zero or negative preference can never
            // wipe every log.
            int retentionDays = Math.Clamp(
                _appConfig.Preferences.DiagnosticLogRetentionDays,
                1,
                3650);
            // The cap is clamped to 10..10000 MB before conversion, and the multiplication is done
            // in long. Example: a preference of 50 gives 50 * 1024 * 1024 = 52,428,800 bytes.
            long maximumFolderBytes = Math.Clamp(
                _appConfig.Preferences.DiagnosticLogMaximumFolderMb,
                10,
                10000) * 1024L * 1024L;
            DateTime cutoffUtc = DateTime.UtcNow.AddDays(-retentionDays);
            List<FileInfo> files = Directory
                .EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Select(path =>
                {
                    // Building a FileInfo can throw for an unusable path; such entries become null
                    // and are filtered out on the next line, so one bad entry does not abort the
                    // cleanup.
                    try
                    {
                        return new FileInfo(path);
                    }
                    catch
                    {
                        return null;
                    }
                })
                .Where(file => file != null)
                .OrderBy(file => file!.LastWriteTimeUtc)
                .Cast<FileInfo>()
                .ToList();

            int deletedFiles = 0;
            long deletedBytes = 0L;

            // The age filter is copied with ToList because the loop removes deleted files from the
            // list it was drawn from. A file that fails to delete stays in the list and still
            // counts toward the size phase.
            foreach (FileInfo file in files.Where(file => file.LastWriteTimeUtc < cutoffUtc).ToList())
            {
                if (TryDeleteDiagnosticLogFile(file, out long length))
                {
                    deletedFiles++;
                    deletedBytes += length;
                    files.Remove(file);
                }
            }

            // The remaining total is measured after the age phase; a file that vanished or cannot
            // be read counts as zero bytes instead of throwing.
            long totalBytes = files.Sum(file =>
            {
                try
                {
                    return file.Exists ? file.Length : 0L;
                }
                catch
                {
                    return 0L;
                }
            });

            // Oldest files go first, and the loop stops as soon as the running total fits.
            // Example: a 60 MB folder with a 50 MB cap deletes oldest files until at least 10 MB
            // is gone; a failed delete does not lower the total, so the loop moves on to the next
            // file.
            foreach (FileInfo file in files.OrderBy(file => file.LastWriteTimeUtc).ToList())
            {
                if (totalBytes <= maximumFolderBytes)
                {
                    break;
                }

                if (TryDeleteDiagnosticLogFile(file, out long length))
                {
                    deletedFiles++;
                    deletedBytes += length;
                    // Math.Max keeps the running total from going negative.
                    totalBytes = Math.Max(0L, totalBytes - length);
                }
            }

            // Sorting by descending path length visits deeper folders before their parents, so a
            // parent left empty after its child is removed is also removed in the same pass. The
            // logs root itself is not among the enumerated directories and is kept.
            foreach (string path in Directory
                .EnumerateDirectories(directory, "*", SearchOption.AllDirectories)
                .OrderByDescending(path => path.Length))
            {
                try
                {
                    // Only folders with no entries are deleted, non-recursively; errors such as a
                    // folder in use are ignored.
                    if (!Directory.EnumerateFileSystemEntries(path).Any())
                    {
                        Directory.Delete(path, recursive: false);
                    }
                }
                catch
                {
                }
            }

            return new DiagnosticLogCleanupResult(deletedFiles, deletedBytes);
        }

        /// <summary>
        /// Reports the size of a file it actually deleted; on a missing file or any I/O failure it
        /// returns false with length 0, so callers never add bytes for a file that is still there.
        /// </summary>
        private static bool TryDeleteDiagnosticLogFile(FileInfo file, out long length)
        {
            length = 0L;
            try
            {
                if (!file.Exists)
                {
                    return false;
                }

                length = file.Length;
                file.Delete();
                return true;
            }
            catch
            {
                length = 0L;
                return false;
            }
        }

        /// <summary>
        /// Picks the largest binary unit the value reaches and shows up to two decimals. Example:
        /// 1536 bytes gives "1.5 KB"; 1023 bytes stays in plain bytes.
        /// </summary>
        private static string FormatByteSize(long bytes)
        {
            if (bytes >= 1024L * 1024L * 1024L)
            {
                return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.##} GB";
            }

            if (bytes >= 1024L * 1024L)
            {
                return $"{bytes / (1024.0 * 1024.0):0.##} MB";
            }

            if (bytes >= 1024L)
            {
                return $"{bytes / 1024.0:0.##} KB";
            }

            return $"{bytes} byte";
        }

        /// <summary>
        /// A polyline qualifies for corner editing only if it is closed, has no Bezier segments,
        /// has between 3 and ShapeCornerMaximumPointCount points and is not a trace result or
        /// trace-filled area.
        /// </summary>
        private static bool IsCornerEditableClosedPolyline(WorkspaceItem item)
        {
            if (item.Kind != WorkspaceItemKind.Polyline
                || !item.IsClosedPolyline
                || item.BezierSegments.Count > 0
                || item.PolylinePoints.Count < 3
                || item.PolylinePoints.Count > ShapeCornerMaximumPointCount
                || item.IsImageTraceResult
                || item.IsTraceFilledArea)
            {
                return false;
            }

            // The raw count can include a repeated closing point or duplicates, so the check is
            // repeated on the normalized points.
            List<Point> points = GetNormalizedCornerSourcePoints(item);
            if (points.Count < 3)
            {
                return false;
            }

            // Every edge, including the closing one from the last point back to the first, must be
            // at least 0.05 long; a shorter edge leaves no room for a setback.
            for (int index = 0; index < points.Count; index++)
            {
                Point a = points[index];
                Point b = points[(index + 1) % points.Count];
                if ((b - a).Length < 0.05)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Produces the polyline's distinct corner points in order: an explicit closing point equal
        /// to the first is dropped, then consecutive near-duplicates (within 0.0001 on each axis)
        /// are merged. Example: [A,B,B,C,A] becomes [A,B,C].
        /// </summary>
        private static List<Point> GetNormalizedCornerSourcePoints(WorkspaceItem item)
        {
            List<Point> points = item.PolylinePoints.ToList();
            while (points.Count > 2 && AreShapeCornerPointsNear(points[0], points[points.Count - 1], 0.0001))
            {
                points.RemoveAt(points.Count - 1);
            }

            var normalized = new List<Point>(points.Count);
            foreach (Point point in points)
            {
                if (normalized.Count == 0 || !AreShapeCornerPointsNear(normalized[normalized.Count - 1], point, 0.0001))
                {
                    normalized.Add(point);
                }
            }
            // Merging duplicates can expose a new last point equal to the first, so the
            // wrap-around check runs once more.
            if (normalized.Count > 2 && AreShapeCornerPointsNear(normalized[0], normalized[normalized.Count - 1], 0.0001))
            {
                normalized.RemoveAt(normalized.Count - 1);
            }

            return normalized;
        }

        /// <summary>
        /// Compares each axis separately, so the tolerance region is a square, not a circle.
        /// </summary>
        private static bool AreShapeCornerPointsNear(Point a, Point b, double tolerance)
        {
            return Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance;
        }

        /// <summary>
        /// Rectangles always have four corners; any other item has corners only if it passes the
        /// closed-polyline check, and then one per normalized point.
        /// </summary>
        private static int GetShapeCornerCount(WorkspaceItem item)
        {
            if (item.Kind == WorkspaceItemKind.Rectangle)
            {
                return 4;
            }

            if (item.Kind != WorkspaceItemKind.Polyline || !IsCornerEditableClosedPolyline(item))
            {
                return 0;
            }

            return GetNormalizedCornerSourcePoints(item).Count;
        }

        /// <summary>
        /// Per-corner lists are in effect only when both exist and both match the current corner
        /// count; otherwise every corner falls back to the shared RectangleCornerRadius and
        /// IsRectangleCornerChamfered. Adding or removing a vertex therefore silently returns the
        /// shape to the shared values.
        /// </summary>
        private static bool HasIndividualShapeCornerTreatments(WorkspaceItem item)
        {
            int count = GetShapeCornerCount(item);
            return count > 0
                && item.ShapeCornerValues != null
                && item.ShapeCornerChamfered != null
                && item.ShapeCornerValues.Count == count
                && item.ShapeCornerChamfered.Count == count;
        }

        private static void EnsureIndividualShapeCornerTreatments(WorkspaceItem item)
        {
            int count = GetShapeCornerCount(item);
            if (count <= 0 || HasIndividualShapeCornerTreatments(item))
            {
                return;
            }

            // Seeds every corner from the shared radius and chamfer flag, so switching to
            // per-corner editing does not change the shape's appearance.
            double sharedRadius = item.RectangleCornerRadius;
            bool sharedChamfer = item.IsRectangleCornerChamfered;
            item.ShapeCornerValues = Enumerable.Repeat(sharedRadius, count).ToList();
            item.ShapeCornerChamfered = Enumerable.Repeat(sharedChamfer, count).ToList();
        }

        /// <summary>
        /// Emptying the lists makes the count check fail, which returns the item to the shared
        /// values.
        /// </summary>
        private static void ClearIndividualShapeCornerTreatments(WorkspaceItem item)
        {
            item.ShapeCornerValues?.Clear();
            item.ShapeCornerChamfered?.Clear();
        }

        /// <summary>
        /// An out-of-range index or missing per-corner lists yield the shared radius rather than
        /// throwing.
        /// </summary>
        private static double GetEffectiveShapeCornerValue(WorkspaceItem item, int index)
        {
            if (!HasIndividualShapeCornerTreatments(item) || index < 0 || index >= item.ShapeCornerValues!.Count)
            {
                return item.RectangleCornerRadius;
            }

            return item.ShapeCornerValues![index];
        }

        private static bool GetEffectiveShapeCornerChamfered(WorkspaceItem item, int index)
        {
            if (!HasIndividualShapeCornerTreatments(item) || index < 0 || index >= item.ShapeCornerChamfered!.Count)
            {
                return item.IsRectangleCornerChamfered;
            }

            return item.ShapeCornerChamfered![index];
        }

        /// <summary>
        /// Any non-zero value counts, including negative (inverted) ones; 0.001 is the threshold
        /// for zero.
        /// </summary>
        private static bool HasAnyShapeCornerTreatment(WorkspaceItem item)
        {
            int count = GetShapeCornerCount(item);
            if (count <= 0)
            {
                return false;
            }

            if (!HasIndividualShapeCornerTreatments(item))
            {
                return Math.Abs(item.RectangleCornerRadius) > 0.001;
            }

            for (int index = 0; index < count; index++)
            {
                if (Math.Abs(item.ShapeCornerValues![index]) > 0.001)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Like the previous check, but only non-chamfered corners with a non-zero value count, so
        /// an all-chamfered shape returns false.
        /// </summary>
        private static bool HasAnyRoundedShapeCornerTreatment(WorkspaceItem item)
        {
            int count = GetShapeCornerCount(item);
            if (count <= 0)
            {
                return false;
            }

            if (!HasIndividualShapeCornerTreatments(item))
            {
                return !item.IsRectangleCornerChamfered && Math.Abs(item.RectangleCornerRadius) > 0.001;
            }

            for (int index = 0; index < count; index++)
            {
                if (!item.ShapeCornerChamfered![index] && Math.Abs(item.ShapeCornerValues![index]) > 0.001)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The primary corner is the one whose value the single-handle editing reads: index 1, the
        /// top-right point of the rectangle built below, or for a polyline the vertex chosen by
        /// GetCornerHandleVertexIndex.
        /// </summary>
        private static int GetPrimaryShapeCornerIndex(WorkspaceItem item)
        {
            return item.Kind == WorkspaceItemKind.Rectangle
                ? 1
                : GetCornerHandleVertexIndex(item);
        }

        private static double GetPrimaryShapeCornerValue(WorkspaceItem item)
        {
            int index = GetPrimaryShapeCornerIndex(item);
            return index < 0 ? item.RectangleCornerRadius : GetEffectiveShapeCornerValue(item, index);
        }

        private static bool GetPrimaryShapeCornerChamfered(WorkspaceItem item)
        {
            int index = GetPrimaryShapeCornerIndex(item);
            return index < 0 ? item.IsRectangleCornerChamfered : GetEffectiveShapeCornerChamfered(item, index);
        }

        /// <summary>
        /// Computes the largest shared corner value the polyline can take before setbacks from
        /// adjacent corners overlap on an edge, using the primary corner's mode for all corners.
        /// Returns 0 when the shape is not editable or has an edge under 0.05.
        /// </summary>
        private static double GetMaxPolylineCornerValue(WorkspaceItem item)
        {
            if (!IsCornerEditableClosedPolyline(item))
            {
                return 0d;
            }

            List<Point> points = GetNormalizedCornerSourcePoints(item);
            int n = points.Count;
            if (n < 3)
            {
                return 0d;
            }

            double[] outgoingLengths = new double[n];
            double[] tangentMultipliers = new double[n];
            bool chamfer = GetPrimaryShapeCornerChamfered(item);
            // A negative value on a rounded corner means inverted; inverted corners and chamfers
            // use the value directly as the setback, so their multiplier is 1.
            bool invertedRadius = !chamfer && GetPrimaryShapeCornerValue(item) < -0.001;
            for (int i = 0; i < n; i++)
            {
                Point previous = points[(i - 1 + n) % n];
                Point current = points[i];
                Point next = points[(i + 1) % n];
                Vector incoming = previous - current;
                Vector outgoing = next - current;
                double incomingLength = incoming.Length;
                double outgoingLength = outgoing.Length;
                outgoingLengths[i] = outgoingLength;
                if (incomingLength < 0.05 || outgoingLength < 0.05)
                {
                    return 0d;
                }
                incoming /= incomingLength;
                outgoing /= outgoingLength;
                // The angle is between the unit vectors toward the previous and next points;
                // clamping the dot product guards Acos against rounding just outside [-1,1].
                double angle = Math.Acos(Math.Clamp(Vector.Multiply(incoming, outgoing), -1d, 1d));
                // A near-zero or near-straight angle cannot hold a corner, so it adds no setback
                // to its edges.
                if (angle <= 0.001 || angle >= Math.PI - 0.001)
                {
                    tangentMultipliers[i] = 0d;
                    continue;
                }

                double tangent = Math.Tan(angle / 2d);
                // For a rounded corner the setback along each edge is value / tan(angle/2).
                // Example: a 90 degree corner has tan(45°) = 1, so the setback equals the radius;
                // a 60 degree corner has 1/tan(30°) ≈ 1.732.
                tangentMultipliers[i] = chamfer || invertedRadius
                    ? 1d
                    : (Math.Abs(tangent) <= 0.000001 ? 0d : 1d / tangent);
            }

            double maximum = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                double edgeLength = outgoingLengths[i];
                int nextIndex = (i + 1) % n;
                double safeLimit;
                // Each edge is shared by corner i and the next one, and the two setbacks must fit
                // in 98% of it. Chamfers give 2v ≤ 0.98L, so v ≤ 0.49L; rounded corners give v *
                // (m_i + m_next) ≤ 0.98L. Example: a 10 by 10 square has m = 1 at every corner, so
                // the limit is 10 * 0.98 / 2 = 4.9.
                if (chamfer || invertedRadius)
                {
                    safeLimit = edgeLength * 0.49;
                }
                else
                {
                    double factorSum = tangentMultipliers[i] + tangentMultipliers[nextIndex];
                    safeLimit = factorSum <= 0.000001
                        ? edgeLength * 0.49
                        : edgeLength * 0.98 / factorSum;
                }
                if (double.IsFinite(safeLimit) && safeLimit > 0d)
                {
                    maximum = Math.Min(maximum, safeLimit);
                }
            }

            // If every corner was skipped, the limit stays infinite and the result is 0.
            return double.IsFinite(maximum) ? Math.Max(0d, maximum) : 0d;
        }

        /// <summary>
        /// Entry point for polylines: it validates and normalizes before building; on false the out
        /// list is empty.
        /// </summary>
        private static bool TryBuildPolylineCornerTreatments(WorkspaceItem item, out List<ShapeCornerTreatment> treatments)
        {
            treatments = new List<ShapeCornerTreatment>();
            if (!IsCornerEditableClosedPolyline(item))
            {
                return false;
            }

            var points = GetNormalizedCornerSourcePoints(item);
            return TryBuildShapeCornerTreatments(item, points, out treatments);
        }

        /// <summary>
        /// Turns per-corner values into one treatment per point, in point order, or returns false
        /// if no corner has a usable value. The rounded setback is value / tan(angle/2), the same
        /// as in GetMaxPolylineCornerValue, but here each corner uses its own value, and setbacks
        /// that overflow an edge are shrunk rather than refused.
        /// </summary>
        private static bool TryBuildShapeCornerTreatments(
            WorkspaceItem item,
            IReadOnlyList<Point> points,
            out List<ShapeCornerTreatment> treatments)
        {
            treatments = new List<ShapeCornerTreatment>();
            int n = points.Count;
            if (n < 3)
            {
                return false;
            }

            var chamfered = new bool[n];
            var inverted = new bool[n];
            var radii = new double[n];
            var tangentFactors = new double[n];
            var incomingDirections = new Vector[n];
            var outgoingDirections = new Vector[n];
            var incomingLengths = new double[n];
            var outgoingLengths = new double[n];
            bool hasTreatment = false;

            for (int i = 0; i < n; i++)
            {
                var previous = points[(i - 1 + n) % n];
                var current = points[i];
                var next = points[(i + 1) % n];
                Vector incoming = previous - current;
                Vector outgoing = next - current;
                double incomingLength = incoming.Length;
                double outgoingLength = outgoing.Length;
                // A zero-length edge is rejected outright, since the unit directions below would
                // divide by zero.
                if (incomingLength <= 0.000001 || outgoingLength <= 0.000001)
                {
                    return false;
                }

                incoming /= incomingLength;
                outgoing /= outgoingLength;
                double angle = Math.Acos(Math.Clamp(Vector.Multiply(incoming, outgoing), -1d, 1d));
                // tangentFactor is tan(angle/2), or 0 when the corner is nearly straight or folded
                // back; 0 later makes the corner stay sharp.
                double tangentFactor = angle > 0.001 && angle < Math.PI - 0.001
                    ? Math.Tan(angle / 2d)
                    : 0d;
                double cornerValue = GetEffectiveShapeCornerValue(item, i);
                bool cornerChamfered = GetEffectiveShapeCornerChamfered(item, i);
                // A chamfer cannot be inverted, so a negative chamfer value is treated as its
                // magnitude.
                if (cornerChamfered && cornerValue < 0d)
                {
                    cornerValue = Math.Abs(cornerValue);
                }
                bool cornerInverted = !cornerChamfered && cornerValue < -0.001;
                double distance = Math.Abs(cornerValue);
                double radius = 0d;
                if (distance > 0.001 && Math.Abs(tangentFactor) > 0.000001)
                {
                    // In this array "radius" is the setback along each edge. Example: a rounded
                    // value of 5 on a 90 degree corner gives setback 5 / 1 = 5; a chamfer or
                    // inverted value of 5 gives setback 5.
                    radius = cornerChamfered || cornerInverted
                        ? distance
                        : distance / tangentFactor;
                    hasTreatment = true;
                }

                chamfered[i] = cornerChamfered;
                inverted[i] = cornerInverted;
                radii[i] = Math.Max(0d, radius);
                tangentFactors[i] = tangentFactor;
                incomingDirections[i] = incoming;
                outgoingDirections[i] = outgoing;
                incomingLengths[i] = incomingLength;
                outgoingLengths[i] = outgoingLength;
            }

            // With every corner at zero there is nothing to draw differently, so callers fall back
            // to their plain outline.
            if (!hasTreatment)
            {
                return false;
            }

            // If two setbacks overflow 98% of their shared edge, both are scaled by the same
            // factor. Example: setbacks 6 and 6 on a 10 edge give 9.8 / 12 ≈ 0.817, so both become
            // about 4.9. Scaling only shrinks values, so an edge that already fits stays fitting
            // in later passes.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    int nextIndex = (i + 1) % n;
                    double edgeLength = outgoingLengths[i] * 0.98;
                    double usedLength = radii[i] + radii[nextIndex];
                    if (usedLength <= edgeLength || usedLength <= 0.000001)
                    {
                        continue;
                    }

                    double factor = Math.Clamp(edgeLength / usedLength, 0d, 1d);
                    radii[i] *= factor;
                    radii[nextIndex] *= factor;
                }
            }

            for (int i = 0; i < n; i++)
            {
                Point current = points[i];
                // The setback is also kept just under the shorter adjacent edge, so a setback
                // point never lands on or past a neighbouring vertex.
                double radius = Math.Min(
                    radii[i],
                    Math.Min(incomingLengths[i], outgoingLengths[i]) * 0.999999);
                // Untreated corners collapse to the vertex itself with zero radius and sweep, so
                // the builders simply pass through that point.
                if (radius <= 0.001 || Math.Abs(tangentFactors[i]) <= 0.000001)
                {
                    treatments.Add(new ShapeCornerTreatment(
                        current,
                        current,
                        current,
                        0d,
                        0d,
                        chamfered[i],
                        false));
                    continue;
                }

                Point incomingPoint = current + incomingDirections[i] * radius;
                Point outgoingPoint = current + outgoingDirections[i] * radius;
                // A chamfer cuts straight from the incoming setback point to the outgoing one; the
                // vertex is kept as the center field.
                if (chamfered[i])
                {
                    treatments.Add(new ShapeCornerTreatment(
                        incomingPoint,
                        outgoingPoint,
                        current,
                        0d,
                        0d,
                        true,
                        false));
                    continue;
                }

                // An inverted corner is an arc centered on the vertex itself with the setback as
                // its radius, so it curves inward toward the vertex. The sweep is the signed angle
                // from the incoming to the outgoing point around that center.
                if (inverted[i])
                {
                    Vector fromCenter = incomingPoint - current;
                    Vector toOutgoing = outgoingPoint - current;
                    double crossProduct = fromCenter.X * toOutgoing.Y - fromCenter.Y * toOutgoing.X;
                    double dotProduct = Vector.Multiply(fromCenter, toOutgoing);
                    double sweep = Math.Atan2(crossProduct, dotProduct);
                    treatments.Add(new ShapeCornerTreatment(
                        incomingPoint,
                        outgoingPoint,
                        current,
                        radius,
                        sweep,
                        false,
                        true));
                    continue;
                }

                // The sum of the two unit directions points along the corner's bisector; if it is
                // almost zero the edges are opposite and no center can be placed, so a straight
                // cut is used.
                Vector direction = incomingDirections[i] + outgoingDirections[i];
                if (direction.LengthSquared <= 0.000001)
                {
                    treatments.Add(new ShapeCornerTreatment(
                        incomingPoint,
                        outgoingPoint,
                        current,
                        0d,
                        0d,
                        true,
                        false));
                    continue;
                }

                direction.Normalize();
                // This equals angle/2, recovered from the stored tan(angle/2).
                double halfAngle = Math.Atan(tangentFactors[i]) * 2d * 0.5;
                double sinHalfAngle = Math.Sin(halfAngle);
                if (Math.Abs(sinHalfAngle) <= 0.000001)
                {
                    treatments.Add(new ShapeCornerTreatment(
                        incomingPoint,
                        outgoingPoint,
                        current,
                        0d,
                        0d,
                        true,
                        false));
                    continue;
                }

                // The arc radius is setback * tan(angle/2), and its center lies along the bisector
                // at radius / sin(angle/2) from the vertex. Example: a 90 degree corner with
                // setback 5 gives radius 5 and a center 5 / sin(45°) ≈ 7.07 from the vertex.
                double centerDistance = radius * tangentFactors[i];
                var center = current + direction * (centerDistance / sinHalfAngle);
                Vector fromArcCenter = incomingPoint - center;
                Vector toOutgoingCenter = outgoingPoint - center;
                double cross = fromArcCenter.X * toOutgoingCenter.Y - fromArcCenter.Y * toOutgoingCenter.X;
                double dot = Vector.Multiply(fromArcCenter, toOutgoingCenter);
                // Atan2 of cross and dot gives the signed sweep from the incoming to the outgoing
                // point around the center; its sign chooses the arc direction in the builders.
                double sweepRadians = Math.Atan2(cross, dot);
                treatments.Add(new ShapeCornerTreatment(
                    incomingPoint,
                    outgoingPoint,
                    center,
                    centerDistance,
                    sweepRadians,
                    false,
                    false));
            }

            // True only if each point produced exactly one treatment, which the builders rely on
            // when indexing the next treatment with modulo.
            return treatments.Count == n;
        }

        /// <summary>
        /// Builds the four corners in order top-left, top-right, bottom-right, bottom-left (y grows
        /// downward), which is what makes index 1 the top-right primary corner.
        /// </summary>
        private Geometry BuildIndividualRectangleCornerGeometry(
            WorkspaceItem item,
            double x,
            double y,
            double width,
            double height)
        {
            var points = new[]
            {
                new Point(x, y),
                new Point(x + width, y),
                new Point(x + width, y + height),
                new Point(x, y + height)
            };
            // With no treated corner the rectangle is drawn with zero radius, that is, with sharp
            // corners.
            if (!TryBuildShapeCornerTreatments(item, points, out var treatments))
            {
                return BuildRoundedRectangleGeometry(x, y, width, height, 0d);
            }

            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                // The figure starts at the first corner's incoming setback point; each step draws
                // the corner and then the straight edge to the next corner's incoming point, and
                // the last edge returns to the start.
                context.BeginFigure(treatments[0].Incoming, isFilled: true, isClosed: true);
                for (int i = 0; i < treatments.Count; i++)
                {
                    ShapeCornerTreatment treatment = treatments[i];
                    // Chamfers, zero-radius corners and negligible sweeps are drawn as straight
                    // segments.
                    if (treatment.IsChamfer || treatment.Radius <= 0.001 || Math.Abs(treatment.SweepRadians) <= 0.001)
                    {
                        context.LineTo(treatment.Outgoing, isStroked: true, isSmoothJoin: false);
                    }
                    else
                    {
                        // The small arc is always used because a corner arc spans less than 180
                        // degrees. In y-down screen coordinates a positive cross product is a
                        // clockwise turn, hence the direction mapping.
                        context.ArcTo(
                            treatment.Outgoing,
                            new Size(treatment.Radius, treatment.Radius),
                            0d,
                            isLargeArc: false,
                            treatment.SweepRadians >= 0d ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                            isStroked: true,
                            isSmoothJoin: false);
                    }

                    ShapeCornerTreatment next = treatments[(i + 1) % treatments.Count];
                    context.LineTo(next.Incoming, isStroked: true, isSmoothJoin: false);
                }
            }
            // Freezing makes the geometry read-only.
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Same drawing sequence as the rectangle builder, applied to the polyline's treatments
        /// with every point shifted by the padding on both axes; with no treatments it returns an
        /// empty geometry rather than the sharp outline.
        /// </summary>
        private Geometry BuildCornerTreatedPolylineGeometry(WorkspaceItem item, double padding)
        {
            if (!TryBuildPolylineCornerTreatments(item, out var treatments))
            {
                return System.Windows.Media.Geometry.Empty;
            }

            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                var start = new Point(treatments[0].Incoming.X + padding, treatments[0].Incoming.Y + padding);
                context.BeginFigure(
                    start,
                    isFilled: item.IsTraceFilledArea && item.IsClosedPolyline,
                    isClosed: true);
                for (int i = 0; i < treatments.Count; i++)
                {
                    ShapeCornerTreatment treatment = treatments[i];
                    var outgoing = new Point(
                        treatment.Outgoing.X + padding,
                        treatment.Outgoing.Y + padding);
                    if (treatment.IsChamfer || treatment.Radius <= 0.001 || Math.Abs(treatment.SweepRadians) <= 0.001)
                    {
                        context.LineTo(outgoing, isStroked: true, isSmoothJoin: false);
                    }
                    else
                    {
                        context.ArcTo(
                            outgoing,
                            new Size(treatment.Radius, treatment.Radius),
                            0d,
                            isLargeArc: false,
                            treatment.SweepRadians >= 0d ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                            isStroked: true,
                            isSmoothJoin: false);
                    }
                    ShapeCornerTreatment next = treatments[(i + 1) % treatments.Count];
                    var nextIncoming = new Point(next.Incoming.X + padding, next.Incoming.Y + padding);
                    context.LineTo(nextIncoming, isStroked: true, isSmoothJoin: false);
                }
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Flattens the treated outline into a point list, approximating each arc by chords whose
        /// deviation from the arc stays within the given tolerance. Without treatments it returns
        /// the normalized source points, so callers always get a closed outline.
        /// </summary>
        private static List<Point> BuildCornerTreatedPolylineLocalPoints(WorkspaceItem item, double chordToleranceMm = 0.12)
        {
            if (!TryBuildPolylineCornerTreatments(item, out var treatments))
            {
                return GetNormalizedCornerSourcePoints(item);
            }

            var points = new List<Point>();
            for (int i = 0; i < treatments.Count; i++)
            {
                ShapeCornerTreatment treatment = treatments[i];
                AddShapeCornerPoint(points, treatment.Incoming);
                if (treatment.IsChamfer || treatment.Radius <= 0.001 || Math.Abs(treatment.SweepRadians) <= 0.001)
                {
                    AddShapeCornerPoint(points, treatment.Outgoing);
                }
                else
                {
                    double tolerance = Math.Clamp(chordToleranceMm, 0.002d, 1d);
                    double radius = Math.Max(0.001, treatment.Radius);
                    // From the sagitta relation, a chord whose midpoint deviates by tolerance t
                    // from a circle of radius r spans 2·acos(1 − t/r). Example: r = 5 and t = 0.12
                    // give about 0.438 rad, so a 90 degree sweep (1.571 rad) needs ceil(3.59) = 4
                    // segments.
                    double stepAngle = 2d * Math.Acos(Math.Clamp(1d - tolerance / radius, -1d, 1d));
                    if (!double.IsFinite(stepAngle) || stepAngle <= 0.001)
                    {
                        stepAngle = Math.PI / 180d;
                    }
                    // At least 2 and at most 4096 segments per arc, whatever the tolerance or
                    // radius.
                    int arcSegments = Math.Clamp(
                        (int)Math.Ceiling(Math.Abs(treatment.SweepRadians) / stepAngle),
                        2,
                        4096);
                    // Angles are measured around the arc center, starting at the incoming point;
                    // the loop starts at step 1 because that point was already added.
                    double startAngle = Math.Atan2(
                        treatment.Incoming.Y - treatment.Center.Y,
                        treatment.Incoming.X - treatment.Center.X);
                    for (int step = 1; step <= arcSegments; step++)
                    {
                        double angle = startAngle + treatment.SweepRadians * step / arcSegments;
                        var point = new Point(
                            treatment.Center.X + Math.Cos(angle) * treatment.Radius,
                            treatment.Center.Y + Math.Sin(angle) * treatment.Radius);
                        AddShapeCornerPoint(points, point);
                    }
                }

                ShapeCornerTreatment next = treatments[(i + 1) % treatments.Count];
                AddShapeCornerPoint(points, next.Incoming);
            }

            // The last edge returns to the first incoming point, so the duplicate at the end is
            // removed to keep the list open-ended like the normalized points.
            if (points.Count > 1 && AreShapeCornerPointsNear(points[0], points[points.Count - 1], 0.0001))
            {
                points.RemoveAt(points.Count - 1);
            }
            return points;
        }

        /// <summary>
        /// Converts the local points to absolute ones by offsetting them by the item's X and Y.
        /// </summary>
        private static List<Point> BuildCornerTreatedPolylineAbsolutePoints(WorkspaceItem item, double chordToleranceMm = 0.12)
        {
            return BuildCornerTreatedPolylineLocalPoints(item, chordToleranceMm)
                .Select(point => new Point(item.X + point.X, item.Y + point.Y))
                .ToList();
        }

        /// <summary>
        /// Appends a point unless it is within 0.0001 of the last one, which stops coincident
        /// setback points and arc ends from doubling up.
        /// </summary>
        private static void AddShapeCornerPoint(List<Point> points, Point point)
        {
            if (points.Count == 0 || !AreShapeCornerPointsNear(points[points.Count - 1], point, 0.0001))
            {
                points.Add(point);
            }
        }

        /// <summary>
        /// Picks the vertex that is furthest right and highest on screen, scoring each point by
        /// normalized x minus normalized y across the bounding box. Ties keep the earlier index
        /// because the comparison is strict; -1 is returned only for an item with no points.
        /// </summary>
        private static int GetCornerHandleVertexIndex(WorkspaceItem item)
        {
            var points = GetNormalizedCornerSourcePoints(item);
            if (points.Count == 0)
            {
                return -1;
            }

            double minX = points.Min(point => point.X);
            double maxX = points.Max(point => point.X);
            double minY = points.Min(point => point.Y);
            double maxY = points.Max(point => point.Y);
            // The 0.001 floor prevents division by zero for a shape that is flat in one direction.
            double width = Math.Max(0.001, maxX - minX);
            double height = Math.Max(0.001, maxY - minY);

            int bestIndex = 0;
            double bestScore = double.NegativeInfinity;
            for (int i = 0; i < points.Count; i++)
            {
                double nx = (points[i].X - minX) / width;
                double ny = (points[i].Y - minY) / height;
                double score = nx - ny;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }
    }
}
