/*
 * Builds the rows of the assembly-check report and finds which edge sequence lies under a clicked
 * point for the assembly guide. BuildAssemblyCheckReportRows takes precomputed counts and the
 * detailed per-feature rows. It emits header rows, then the pair section, then excluded pairs read
 * from _assemblyGuideState, then either a success row or a compact problem list from
 * BuildAssemblyCheckCompactProblemDetails. FindAssemblyGuideSequenceAtPoint tries detected
 * sequences first; otherwise it takes the nearest panel outline segment and wraps it as a
 * one-feature manual sequence through CreateAssemblyGuideManualEdgeSequence.
 * AppendPersistedAssemblyGuideManualEdges rebuilds those manual edges for saved confirmed pairs,
 * and all hit-testing uses the clamped point-to-segment distance defined at the end.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Threading.Tasks.Dataflow;
using System.Xml.Linq;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfVector = System.Windows.Vector;
using WpfSize = System.Windows.Size;
using WpfColor = System.Windows.Media.Color;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfPen = System.Windows.Media.Pen;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using System.Runtime;
using System.Windows.Forms;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using SkiaSharp.Views.Desktop;
using OpenCvSharp;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Vector = System.Windows.Vector;
using Size = System.Windows.Size;
using Cursors = System.Windows.Input.Cursors;
using Matrix = System.Windows.Media.Matrix;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextAlignment = System.Windows.TextAlignment;
using WinForms = System.Windows.Forms;
using Window = System.Windows.Window;


namespace Mitania
{
    public partial class MainWindow : Window
    {
        private static Size GetItemSize(WorkspaceItem item) => new Size(item.Width, item.Height);

        /// <summary>
        /// Rows come out in a fixed order: overall verdict, element counts and control parameters,
        /// then the pair section (only when sequences exist), then excluded pairs, then the problem
        /// summary. There are three exits: the success row when the warning and error totals are
        /// zero, the softer pair-warning summary, and the general problem block. Feature and pair
        /// counts arrive separately and are only combined here.
        /// </summary>
        private List<AssemblyCheckRow> BuildAssemblyCheckReportRows(
            double expectedThickness,
            double detectionTolerance,
            double matchTolerance,
            int slotCount,
            int jointCount,
            int maleCount,
            int femaleCount,
            int unknownGenderCount,
            int sequenceCount,
            int pairedEdgeCount,
            int confirmedPairCount,
            int excludedPairCount,
            int featureOk,
            int featureWarn,
            int featureErr,
            int pairOk,
            int pairWarn,
            int pairErr,
            IReadOnlyList<AssemblyCheckRow> detailedRows)
        {
            // These totals, not the states inside detailedRows, decide the overall verdict and
            // which of the three endings is used.
            int warn = featureWarn + pairWarn;
            int err = featureErr + pairErr;

            var reportRows = new List<AssemblyCheckRow>();
            // Error outranks warning: with err 1 and warn 5 the verdict is Error, and Ok needs
            // both totals at zero.
            var overallState = err > 0 ? AssemblyCheckState.Error : warn > 0 ? AssemblyCheckState.Warning : AssemblyCheckState.Ok;
            string overallTitle = overallState switch
            {
                AssemblyCheckState.Ok => "✓ Progetto compatibile",
                AssemblyCheckState.Warning => "⚠ Progetto compatibile con avvisi",
                _ => "✕ Progetto con errori di montaggio"
            };
            // The verdict row shows the match tolerance, while the parameters row further down
            // shows the detection tolerance around the same expected thickness.
            string overallDetail = $"Spessore atteso: {Fmt(expectedThickness)} mm. Tolleranza effettiva: ±{Fmt(matchTolerance)} mm.";
            reportRows.Add(new AssemblyCheckRow(overallState, overallTitle, overallDetail, null, null));

            // Each paired edge uses up two sequences, so 7 sequences with 3 pairs leave 1 without
            // a certain match. Math.Max keeps the count at 0 if pairs times two ever exceeds the
            // number of sequences.
            int incompleteSequenceCount = Math.Max(0, sequenceCount - pairedEdgeCount * 2);
            string countsDetail =
                $"• Incastro su profilo: {jointCount}\n" +
                $"• Asole/sedi interne e su bordo: {slotCount}\n" +
                $"• Maschi rilevati: {maleCount}\n" +
                $"• Femmine/asole rilevate: {femaleCount}\n" +
                $"• Non classificati: {unknownGenderCount}\n" +
                $"• Sequenze bordo rilevate: {sequenceCount}\n" +
                $"• Coppie bordo compatibili: {pairOk}\n" +
                $"• Sequenze senza abbinamento certo: {incompleteSequenceCount}\n" +
                $"• Coppie confermate: {confirmedPairCount}\n" +
                $"• Coppie escluse: {excludedPairCount}\n" +
                $"• Incastri/asole compatibili: {featureOk}\n" +
                $"• Avvisi: {warn}\n" +
                $"• Errori: {err}";
            // The counts row is always marked Ok, because it only reports numbers and carries no
            // verdict of its own.
            reportRows.Add(new AssemblyCheckRow(
                AssemblyCheckState.Ok,
                "Elementi analizzati",
                countsDetail, null, null));

            reportRows.Add(new AssemblyCheckRow(
                AssemblyCheckState.Ok,
                "Parametri controllo",
                $"Fascia di rilevamento: {Fmt(expectedThickness)} mm ± {Fmt(detectionTolerance)} mm.", null, null));

            // A pair row is one with both a feature group and a match group. Rows built by
            // CreateAssemblyCheckSequenceHighlightRow have no match group, so they never land
            // here.
            var pairRows = detailedRows
                .Where(r => r.FeatureGroup != null && r.MatchGroup != null)
                .ToList();

            // With no edge sequences the whole pair section is skipped, even if pairRows happens
            // to be non-empty.
            if (sequenceCount > 0)
            {
                string pairSummary = pairedEdgeCount > 0
                    ? $"Trovate {pairedEdgeCount} coppie bordo-bordo con passo confrontabile. Puoi correggere gli abbinamenti cliccando direttamente i lati sul canvas."
                    : "Rilevate sequenze bordo, ma nessuna coppia abbastanza affidabile da dichiarare abbinata.";

                // This state depends only on the pair warning and error counts, so feature
                // problems do not colour the pair summary.
                AssemblyCheckState pairSummaryState =
                    pairErr > 0 ? AssemblyCheckState.Error :
                    pairWarn > 0 ? AssemblyCheckState.Warning :
                    AssemblyCheckState.Ok;

                reportRows.Add(new AssemblyCheckRow(
                    pairSummaryState,
                    "Abbinamento bordo-bordo",
                    pairSummary, null, null));

                if (pairRows.Count > 0)
                {
                    // Any pair row that is not Ok, whether Warning or Error, counts as dubious and
                    // turns both following headers into warnings.
                    int dubiousCount = pairRows.Count(row => row.State != AssemblyCheckState.Ok);
                    string pairDetail = dubiousCount == 0
                        ? $"{pairRows.Count} collegamenti compatibili. Se qualcosa non torna, usa Correggi un collegamento e indica i due bordi."
                        : $"{pairRows.Count} coppie bordo trovate. Coppie da controllare: {dubiousCount}. Sul canvas i numeretti uguali indicano i bordi da accoppiare; controlla solo quelli segnalati come dubbiosi.";

                    reportRows.Add(new AssemblyCheckRow(
                        dubiousCount == 0 ? AssemblyCheckState.Ok : AssemblyCheckState.Warning,
                        "Coppie bordo",
                        pairDetail, null, null));
                    reportRows.Add(new AssemblyCheckRow(
                        dubiousCount == 0 ? AssemblyCheckState.Ok : AssemblyCheckState.Warning,
                        "Collegamenti montaggio",
                        "Seleziona una coppia qui sotto per confermarla, escluderla, impostare l'angolo o capovolgere il secondo pannello.", null, null));

                    // Sorts Warning rows first, then Error, then everything else, with ties broken
                    // by PairNumber. For example Ok #1, Error #2 and Warning #3 come out as #3,
                    // #2, #1.
                    reportRows.AddRange(pairRows
                        .OrderBy(row => row.State == AssemblyCheckState.Warning ? 0 : row.State == AssemblyCheckState.Error ? 1 : 2)
                        .ThenBy(row => row.PairNumber));
                }
            }
            // Excluded pairs are listed whether or not sequences were found, and before the
            // success check, so they show up even in an error-free report. Each one is a Warning
            // row that carries its PairKey with CanUserDecide set, so the user can select it
            // again.
            foreach (var excludedPair in _assemblyGuideState.Pairs.Where(pair => pair.Excluded))
            {
                // Items are matched by ordinal Id. When an item is missing, a generic panel label
                // is used instead, and when its name is blank its KindLabel is used.
                var firstItem = _workspaceItems.FirstOrDefault(item => string.Equals(item.Id, excludedPair.FirstItemId, StringComparison.Ordinal));
                var secondItem = _workspaceItems.FirstOrDefault(item => string.Equals(item.Id, excludedPair.SecondItemId, StringComparison.Ordinal));
                string firstName = firstItem == null
                    ? "primo pannello"
                    : (string.IsNullOrWhiteSpace(firstItem.Name) ? firstItem.KindLabel : firstItem.Name);
                string secondName = secondItem == null
                    ? "secondo pannello"
                    : (string.IsNullOrWhiteSpace(secondItem.Name) ? secondItem.KindLabel : secondItem.Name);

                reportRows.Add(new AssemblyCheckRow(
                    AssemblyCheckState.Warning,
                    "⊘ Coppia esclusa: " + firstName + " ↔ " + secondName,
                    "Questa coppia è ignorata dal montaggio. Selezionala e premi Automatico per rimetterla in gioco.",
                    null,
                    null,
                    PairKey: excludedPair.PairKey,
                    CanUserDecide: true));
            }


            // Only the totals are tested here, so this early return ignores any non-Ok rows that
            // detailedRows might still contain.
            if (warn == 0 && err == 0)
            {
                reportRows.Add(new AssemblyCheckRow(
                    AssemblyCheckState.Ok,
                    "✓ Nessun errore trovato",
                    "Tutti gli incastri/asole rilevati risultano compatibili.", null, null));
                return reportRows;
            }

            // Collects every non-Ok row, feature and pair alike, in their incoming order. That
            // order is what the compact list keeps.
            var problemRows = detailedRows
                .Where(r => r.State != AssemblyCheckState.Ok)
                .ToList();

            // Softer ending: there are no errors and every problem is a pair row in Warning state.
            // These are described as male/female direction doubts that do not block assembly, with
            // singular or plural wording for one or several rows.
            if (err == 0 && problemRows.Count > 0 && problemRows.All(r => r.State == AssemblyCheckState.Warning && r.FeatureGroup != null && r.MatchGroup != null))
            {
                string pairWarningSummary = problemRows.Count == 1
                    ? "1 coppia bordo ha il verso maschio/femmina da confermare. Misure, passo e lunghezza risultano compatibili: l'avviso non blocca il montaggio."
                    : $"{problemRows.Count} coppie bordo hanno il verso maschio/femmina da confermare. Misure, passo e lunghezza risultano compatibili: gli avvisi non bloccano il montaggio.";

                reportRows.Add(new AssemblyCheckRow(
                    AssemblyCheckState.Warning,
                    "⚠ Avvisi da confermare",
                    pairWarningSummary, null, null));

                reportRows.Add(new AssemblyCheckRow(
                    AssemblyCheckState.Warning,
                    "Dettaglio avvisi",
                    BuildAssemblyCheckCompactProblemDetails(problemRows), null, null));

                return reportRows;
            }

            // General ending, reached when errors exist or when some warning is not a pair row. It
            // is also reached when warn is above zero but no detailed row is non-Ok, and then the
            // compact list reports no problem.
            reportRows.Add(new AssemblyCheckRow(
                overallState,
                "Dettagli problemi rilevati",
                "Qui sotto trovi solo avvisi ed errori. Gli elementi corretti restano evidenziati sul canvas.", null, null));

            reportRows.Add(new AssemblyCheckRow(
                overallState,
                "Problemi",
                BuildAssemblyCheckCompactProblemDetails(problemRows), null, null));

            return reportRows;
        }

        /// <summary>
        /// Turns problem rows into a bulleted text with at most eight entries. Each bullet keeps
        /// the short part of the title plus the first sentence of the detail, and any rows beyond
        /// eight are summed up in one trailing bullet.
        /// </summary>
        private static string BuildAssemblyCheckCompactProblemDetails(IReadOnlyList<AssemblyCheckRow> problemRows)
        {
            if (problemRows.Count == 0)
                return "Nessun problema rilevato.";

            var sb = new StringBuilder();
            // The list is capped at 8 entries: with 11 problems, 8 bullets are shown followed by a
            // line about the 3 hidden ones.
            int shown = Math.Min(problemRows.Count, 8);

            for (int i = 0; i < shown; i++)
            {
                var row = problemRows[i];
                // Removes the leading check, warning and cross symbols so the bullets are not
                // prefixed twice.
                string compactTitle = row.Title
                    .Replace("✓ ", string.Empty, StringComparison.Ordinal)
                    .Replace("⚠ ", string.Empty, StringComparison.Ordinal)
                    .Replace("✕ ", string.Empty, StringComparison.Ordinal)
                    .Trim();

                string compactDetail = compactTitle;
                // Keeps the text after the first colon, so "Coppia: A ↔ B" becomes "A ↔ B". A
                // colon as the last character, or only blanks after it, falls back to the whole
                // title.
                int colonIndex = compactDetail.IndexOf(':');
                if (colonIndex >= 0 && colonIndex + 1 < compactDetail.Length)
                    compactDetail = compactDetail[(colonIndex + 1)..].Trim();

                if (string.IsNullOrWhiteSpace(compactDetail))
                    compactDetail = compactTitle;

                sb.Append("• ");
                sb.Append(compactDetail);

                if (!string.IsNullOrWhiteSpace(row.Detail))
                {
                    string firstSentence = row.Detail;
                    // Cuts the detail after its first period, keeping the period itself. With no
                    // period, or one at index 0, the whole detail is kept.
                    int dotIndex = firstSentence.IndexOf('.');
                    if (dotIndex > 0)
                        firstSentence = firstSentence[..(dotIndex + 1)];

                    sb.Append(" — ");
                    sb.Append(firstSentence.Trim());
                }

                // No line break follows the last bullet; the overflow line adds its own break
                // before it.
                if (i < shown - 1)
                    sb.AppendLine();
            }

            if (problemRows.Count > shown)
            {
                sb.AppendLine();
                sb.Append('•');
                sb.Append(' ');
                sb.Append(problemRows.Count - shown);
                sb.Append(" altri problemi nascosti per tenere il report leggibile.");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a highlight row for a single detected edge sequence, using the sequence's first
        /// feature as the row feature and all of its features as the group. The match group stays
        /// null, and the key is "SEQ::" followed by the label.
        /// </summary>
        private static AssemblyCheckRow CreateAssemblyCheckSequenceHighlightRow(
            AssemblyCheckEdgeSequence sequence,
            AssemblyCheckState state,
            int pairNumber)
        {
            return new AssemblyCheckRow(
                state,
                sequence.Label,
                $"{sequence.Features.Count} incastri/asole rilevati su questo bordo.",
                Feature: sequence.Features.FirstOrDefault(),
                Match: null,
                FeatureGroup: sequence.Features,
                MatchGroup: null,
                PairKey: "SEQ::" + sequence.Label,
                PairNumber: pairNumber);
        }

        /// <summary>
        /// Scores each sequence by its nearest feature, measuring both the feature segment and its
        /// centre, and keeps the overall closest sequence. If that distance is beyond the
        /// tolerance, or the list is empty, the result is null.
        /// </summary>
        private static AssemblyCheckEdgeSequence? FindAssemblyCheckSequenceAtPoint(
            IReadOnlyList<AssemblyCheckEdgeSequence> sequences,
            Point point,
            double tolerance)
        {
            AssemblyCheckEdgeSequence? best = null;
            double bestDistance = double.MaxValue;

            foreach (var sequence in sequences)
            {
                foreach (var feature in sequence.Features)
                {
                    double distance = AssemblyCheckDistancePointToSegment(point, feature.Start, feature.End);
                    distance = Math.Min(distance, AssemblyCheckDistance(point, feature.Center));
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = sequence;
                    }
                }
            }

            return bestDistance <= tolerance ? best : null;
        }

        /// <summary>
        /// Hit-tests in two stages: detected sequences within at most 8 units of the point, then
        /// any panel outline segment within the full tolerance. The out flag is set to true as soon
        /// as the second stage starts, even when no segment is close enough and null is returned.
        /// </summary>
        private AssemblyCheckEdgeSequence? FindAssemblyGuideSequenceAtPoint(
            IReadOnlyList<AssemblyCheckEdgeSequence> detectedSequences,
            IReadOnlyList<WorkspaceItem> sourceItems,
            Point point,
            double tolerance,
            double expectedThickness,
            out bool createdManualEdge)
        {
            var detected = FindAssemblyCheckSequenceAtPoint(detectedSequences, point, Math.Min(tolerance, 8.0));
            if (detected != null)
            {
                createdManualEdge = false;
                return detected;
            }

            createdManualEdge = true;
            WorkspaceItem? bestItem = null;
            Point bestStart = default;
            Point bestEnd = default;
            double bestDistance = double.MaxValue;

            foreach (var item in sourceItems.Where(IsAssemblyCheckPanelCandidate))
            {
                List<Point> pts;
                // Image items are tested against the four corners of their bounding box. Other
                // items use their absolute polyline points.
                if (item.Kind == WorkspaceItemKind.Image)
                {
                    pts = new List<Point>
                    {
                        new Point(item.X, item.Y),
                        new Point(item.X + item.Width, item.Y),
                        new Point(item.X + item.Width, item.Y + item.Height),
                        new Point(item.X, item.Y + item.Height)
                    };
                }
                else
                {
                    pts = GetAbsolutePolylinePoints(item);
                }

                if (pts.Count < 2)
                    continue;

                for (int i = 0; i < pts.Count; i++)
                {
                    var a = pts[i];
                    // The modulo closes the outline: with 4 points, the last edge runs from point
                    // 3 back to point 0.
                    var b = pts[(i + 1) % pts.Count];
                    // Segments of 0.25 or shorter are skipped, so repeated or nearly coincident
                    // points do not become manual edges.
                    if (AssemblyCheckDistance(a, b) <= 0.25)
                        continue;

                    double distance = AssemblyCheckDistancePointToSegment(point, a, b);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestItem = item;
                        bestStart = a;
                        bestEnd = b;
                    }
                }
            }

            if (bestItem == null || bestDistance > tolerance)
                return null;

            return CreateAssemblyGuideManualEdgeSequence(bestItem, bestStart, bestEnd, expectedThickness);
        }

        private AssemblyCheckEdgeSequence CreateAssemblyGuideManualEdgeSequence(
            WorkspaceItem item,
            Point start,
            Point end,
            double expectedThickness)
        {
            // Length is floored at 0.01 and thickness at 0.1 so that a degenerate edge still gives
            // positive sizes. The angle comes from Atan2 converted to degrees before it is
            // normalized.
            double length = Math.Max(0.01, AssemblyCheckDistance(start, end));
            var center = Midpoint(start, end);
            double angle = NormalizeAssemblyCheckAngle(Math.Atan2(end.Y - start.Y, end.X - start.X) * 180.0 / Math.PI);
            string itemName = string.IsNullOrWhiteSpace(item.Name) ? item.KindLabel : item.Name;

            // The manual feature is a Joint with unknown gender. Its selected flag reflects
            // _selectedItems at the moment it is built.
            var feature = new AssemblyCheckFeature(
                item,
                AssemblyCheckFeatureKind.Joint,
                start,
                end,
                center,
                Math.Max(0.1, expectedThickness),
                length,
                "bordo manuale",
                _selectedItems.Contains(item),
                AssemblyCheckFeatureGender.Unknown);

            // A manual sequence holds exactly one feature and an empty spacing array. Its length
            // and centre are those of the chosen segment.
            return new AssemblyCheckEdgeSequence(
                "Bordo manuale · " + itemName,
                new List<AssemblyCheckFeature> { feature },
                Array.Empty<double>(),
                length,
                center,
                item,
                angle);
        }

        /// <summary>
        /// Adds back the manual edges of saved pairs that are confirmed and not excluded, so those
        /// edges survive a new detection pass. Edges whose stable key is already present in
        /// sequences are skipped.
        /// </summary>
        private void AppendPersistedAssemblyGuideManualEdges(List<AssemblyCheckEdgeSequence> sequences, IReadOnlyList<WorkspaceItem> sourceItems, double expectedThickness)
        {
            // Items with a blank Id are left out, and when several share an Id the first one wins.
            var itemById = sourceItems
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .GroupBy(item => item.Id, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

            var existingKeys = sequences
                .Select(GetAssemblyCheckSequenceStableKey)
                .ToHashSet(StringComparer.Ordinal);

            foreach (var pair in _assemblyGuideState.Pairs.Where(p => p.Confirmed && !p.Excluded))
            {
                AddManualEdge(pair.FirstItemId, pair.FirstEdgeIsManual, pair.FirstStartLocal, pair.FirstEndLocal);
                AddManualEdge(pair.SecondItemId, pair.SecondEdgeIsManual, pair.SecondStartLocal, pair.SecondEndLocal);
            }

            void AddManualEdge(string itemId, bool isManual, Point startLocal, Point endLocal)
            {
                // Edges that were not drawn by hand, or whose item no longer exists, are skipped.
                if (!isManual)
                    return;

                if (!itemById.TryGetValue(itemId, out var item))
                    return;

                // Manual edge endpoints are stored relative to the item's origin and offset by its
                // position here. For example, (20, 10) on an item at (100, 40) becomes (120, 50).
                var start = new Point(item.X + startLocal.X, item.Y + startLocal.Y);
                var end = new Point(item.X + endLocal.X, item.Y + endLocal.Y);
                var manual = CreateAssemblyGuideManualEdgeSequence(item, start, end, expectedThickness);
                var key = GetAssemblyCheckSequenceStableKey(manual);
                // HashSet.Add returns false for a key already present, so a manual edge shared by
                // two pairs is appended only once.
                if (!existingKeys.Add(key))
                    return;

                sequences.Add(manual);
            }
        }

        /// <summary>
        /// Projects the point onto the segment, clamps the projection to the endpoints, and returns
        /// the distance to the clamped point. With the segment (0,0)–(10,0), the point (4,3) gives
        /// t 0.4 and distance 3, while (15,3) clamps t from 1.5 to 1 and gives about 5.83.
        /// </summary>
        private static double AssemblyCheckDistancePointToSegment(Point point, Point start, Point end)
        {
            var ab = end - start;
            double ab2 = ab.X * ab.X + ab.Y * ab.Y;
            // A near zero-length segment would divide by almost nothing, so the distance to its
            // start point is used instead.
            if (ab2 < 0.000001)
                return AssemblyCheckDistance(point, start);

            var ap = point - start;
            double t = (ap.X * ab.X + ap.Y * ab.Y) / ab2;
            t = Math.Max(0.0, Math.Min(1.0, t));

            var projection = new Point(start.X + ab.X * t, start.Y + ab.Y * t);
            return AssemblyCheckDistance(point, projection);
        }
    }
}
