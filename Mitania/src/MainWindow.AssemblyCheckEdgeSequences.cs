/*
 * Turns the assembly-check features (joints and slots) into edge sequences, then proposes which
 * sequences on different items fit together. BuildAssemblyCheckEdgeSequences is a lazy iterator.
 * It groups features by owner, 8° direction bucket and rounded perpendicular offset, sorts each
 * group along its axis, and records the gaps and span. AnalyzeAssemblyCheckEdgePairs takes such
 * sequences and scores every pair with different owners, using span and gap similarity, a
 * name-based priority, mount direction, facing and complementarity. It then accepts pairs
 * greedily, so each sequence ends up in at most one report row. Manually confirmed pair keys
 * override most rejections, and excluded keys suppress a pair entirely.
 */
using OpenCvSharp;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using SkiaSharp.Views.WPF;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using Vector = System.Windows.Vector;

namespace Mitania;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Raggruppa incastri e asole in sequenze di bordo: stessa direzione
    /// (arrotondata a passi di 8°) e stessa quota perpendicolare. Le asole
    /// interne isolate formano una sequenza a sé.
    /// </summary>
    private IEnumerable<AssemblyCheckEdgeSequence> BuildAssemblyCheckEdgeSequences(IReadOnlyList<AssemblyCheckFeature> features, IReadOnlyList<WorkspaceItem> sourceItems)
    {
        // Nothing here runs until the caller enumerates the result, because the method uses yield
        // return. Enumerating it twice repeats the grouping and restarts the numbering.
        IEnumerable<IGrouping<AssemblyCheckSequenceKey, AssemblyCheckFeature>> groups = features.GroupBy(feature =>
        {
            Vector direction = feature.End - feature.Start;
            // A feature whose start and end nearly coincide has no usable direction. Its shape
            // decides instead: span 10 and thickness 4 give horizontal, span 3 and thickness 6
            // give vertical.
            if (direction.Length < 0.001)
            {
                direction = feature.SpanSize >= feature.ThicknessSize ? new Vector(1, 0) : new Vector(0, 1);
            }

            direction.Normalize();
            double angle = Math.Atan2(direction.Y, direction.X) * 180.0 / Math.PI;
            // Folding into (-4, 176] makes a feature drawn start-to-end and one drawn end-to-start
            // share a bucket, and keeps angles just under 180° with those just over 0°.
            while (angle < 0)
            {
                angle += 180.0;
            }

            while (angle >= 180.0)
            {
                angle -= 180.0;
            }

            if (angle > 176.0)
            {
                angle -= 180.0;
            }

            // Buckets are 8° wide and use Math.Round's default to-even rounding. For example, 4°
            // gives 0.5 and rounds to 0, 5° gives 0.625 and lands on 8, and 179° lands on 0.
            double angleBucket = Math.Round(angle / 8.0) * 8.0;
            // The normal comes from the folded angle, not the bucket, so the offset uses the
            // feature's exact direction. For example, at 0° the normal is (0, 1) and the offset is
            // the rounded centre Y, so centres at Y 10.4 and 10.6 fall into separate groups (10
            // and 11).
            double foldedRadians = angle * Math.PI / 180.0;
            Vector normal = new Vector(-Math.Sin(foldedRadians), Math.Cos(foldedRadians));
            double offset = Math.Round(normal.X * feature.Center.X + normal.Y * feature.Center.Y);
            WorkspaceItem owner = feature.Item;
            // A standalone slot is keyed by the panel that contains it, falling back to its own
            // item. Slots cut into the same panel can then group together.
            if (feature.Kind == AssemblyCheckFeatureKind.Slot && IsAssemblyCheckStandaloneSlotFeature(feature))
            {
                owner = FindAssemblyCheckContainingPanelForItem(feature.Item, sourceItems) ?? feature.Item;
            }

            // Joints, polyline items and standalone slots are keyed by the owner's object identity
            // (RuntimeHelpers.GetHashCode ignores any overridden hash). All remaining slots share
            // the key "slots", so slots from different items merge whenever they lie on the same
            // line and bucket.
            string ownerKey = feature.Kind == AssemblyCheckFeatureKind.Joint
                || feature.Item.Kind == WorkspaceItemKind.Polyline
                || IsAssemblyCheckStandaloneSlotFeature(feature)
                    ? RuntimeHelpers.GetHashCode(owner).ToString(CultureInfo.InvariantCulture)
                    : "slots";
            return new AssemblyCheckSequenceKey(ownerKey, angleBucket, offset);
        });

        // The counter advances only when a label is built, so emitted sequences get consecutive
        // numbers even when groups are skipped.
        int sequenceIndex = 1;
        foreach (IGrouping<AssemblyCheckSequenceKey, AssemblyCheckFeature> group in groups)
        {
            // The sort uses the bucket angle rather than each feature's exact angle, so all
            // members share one axis.
            List<AssemblyCheckFeature> ordered = group
                .OrderBy(feature => ProjectAssemblyCheckPointOnSequenceAxis(feature.Center, group.Key.AngleDegrees))
                .ToList();
            // A lone feature is dropped unless it is a standalone slot, which becomes its own
            // "asola interna" sequence.
            bool standaloneSlot = ordered.Count == 1 && IsAssemblyCheckStandaloneSlotFeature(ordered[0]);
            if (ordered.Count < 2 && !standaloneSlot)
            {
                continue;
            }

            // Gaps hold one fewer entry than the features. For example, positions 0, 20 and 50
            // give gaps [20, 30] and a total span of 50, measured centre to centre.
            double[] positions = ordered
                .Select(feature => ProjectAssemblyCheckPointOnSequenceAxis(feature.Center, group.Key.AngleDegrees))
                .ToArray();
            double[] gaps = new double[Math.Max(0, positions.Length - 1)];
            for (int index = 1; index < positions.Length; index++)
            {
                gaps[index - 1] = Math.Abs(positions[index] - positions[index - 1]);
            }

            Point center = new Point(ordered.Average(feature => feature.Center.X), ordered.Average(feature => feature.Center.Y));
            // A single-feature sequence has no centre-to-centre distance, so its span is the
            // feature's own SpanSize.
            double totalSpan = positions.Length > 1 ? Math.Abs(positions[positions.Length - 1] - positions[0]) : ordered[0].SpanSize;
            string label = standaloneSlot
                ? $"asola interna {sequenceIndex++} ({ordered.Count} sede)"
                : $"bordo {sequenceIndex++} ({ordered.Count} incastri/asole)";
            WorkspaceItem ownerItem = ordered[0].Item;
            // A throwaway sequence is built only to test whether every feature is a slot. Slot
            // sequences are then owned by their containing panel, which
            // AnalyzeAssemblyCheckEdgePairs relies on when it skips pairs sharing an owner.
            if (standaloneSlot || IsAssemblyCheckSlotSequence(new AssemblyCheckEdgeSequence(label, ordered, gaps, totalSpan, center, ordered[0].Item, group.Key.AngleDegrees)))
            {
                ownerItem = FindAssemblyCheckContainingPanelForItem(ordered[0].Item, sourceItems) ?? ordered[0].Item;
            }

            yield return new AssemblyCheckEdgeSequence(label, ordered, gaps, totalSpan, center, ownerItem, group.Key.AngleDegrees);
        }
    }

    private static bool IsAssemblyCheckStandaloneSlotFeature(AssemblyCheckFeature feature)
    {
        // Because && binds tighter than ||, the cut-operation test applies only to rectangles and
        // polylines. Slot metadata alone qualifies any item.
        return feature.Kind == AssemblyCheckFeatureKind.Slot
            && (HasAssemblyCheckSlotMetadata(feature.Item)
                || (feature.Item.Kind == WorkspaceItemKind.Rectangle || feature.Item.Kind == WorkspaceItemKind.Polyline) && IsAssemblyCheckCutOperation(feature.Item));
    }

    private static bool IsAssemblyCheckSlotSequence(AssemblyCheckEdgeSequence sequence)
    {
        // The count check is needed because All returns true on an empty sequence.
        return sequence.Features.Count > 0 && sequence.Features.All(feature => feature.Kind == AssemblyCheckFeatureKind.Slot);
    }

    private static double GetAssemblyCheckSequencePhysicalSpan(AssemblyCheckEdgeSequence sequence)
    {
        if (sequence.Features.Count == 0)
        {
            return 0;
        }

        // Unlike TotalSpan, which runs between feature centres, this covers the outer ends of the
        // features. Two features along X at 0–10 and 30–40 give a TotalSpan of 30 but a physical
        // span of 40.
        double radians = sequence.AngleDegrees * Math.PI / 180.0;
        Vector axis = new Vector(Math.Cos(radians), Math.Sin(radians));
        if (axis.Length < 0.001)
        {
            axis = new Vector(1, 0);
        }

        axis.Normalize();
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (AssemblyCheckFeature feature in sequence.Features)
        {
            double start = feature.Start.X * axis.X + feature.Start.Y * axis.Y;
            double end = feature.End.X * axis.X + feature.End.Y * axis.Y;
            min = Math.Min(min, Math.Min(start, end));
            max = Math.Max(max, Math.Max(start, end));
        }

        if (double.IsInfinity(min) || double.IsInfinity(max))
        {
            return sequence.TotalSpan;
        }

        return Math.Abs(max - min);
    }

    /// <summary>
    /// Lower is better, and infinity means no pairing. With equal feature and gap counts, the score
    /// is the worse of the gap score and the span difference. Otherwise only a single slot against
    /// a non-slot sequence is scored: span difference plus 0.15 times the thickness difference
    /// beyond an allowance of 0.35 times the joint thickness, at least 0.35.
    /// </summary>
    private static double GetAssemblyCheckSequencePairScore(AssemblyCheckEdgeSequence a, AssemblyCheckEdgeSequence b, out bool structurallyCompatible)
    {
        structurallyCompatible = false;
        if (a.Features.Count == b.Features.Count && a.Gaps.Length == b.Gaps.Length)
        {
            structurallyCompatible = true;
            // The exit on equal counts is taken before any slot test, so two slot-only sequences
            // of equal size are also compared here.
            return Math.Max(GetAssemblyCheckSequenceScore(a.Gaps, b.Gaps), Math.Abs(a.TotalSpan - b.TotalSpan));
        }

        bool firstIsSlot = IsAssemblyCheckSlotSequence(a);
        bool secondIsSlot = IsAssemblyCheckSlotSequence(b);
        // Two slot-only sequences, or two non-slot sequences, with different feature counts cannot
        // pair.
        if (firstIsSlot == secondIsSlot)
        {
            return double.PositiveInfinity;
        }

        AssemblyCheckEdgeSequence slot = firstIsSlot ? a : b;
        AssemblyCheckEdgeSequence joint = firstIsSlot ? b : a;
        if (slot.Features.Count != 1 || joint.Features.Count == 0)
        {
            return double.PositiveInfinity;
        }

        // Taking the larger of two measures keeps a short TotalSpan from understating how much of
        // the edge a sequence occupies. Example: spans 40 and 40.5 with thicknesses 4 and 3 give
        // 0.5 + max(0, 1 − 1.05) × 0.15 = 0.5. With thicknesses 6 and 3 the result is 0.5 + 1.95 ×
        // 0.15 = 0.7925.
        double slotSpan = Math.Max(slot.Features[0].SpanSize, GetAssemblyCheckSequencePhysicalSpan(slot));
        double jointSpan = Math.Max(joint.TotalSpan, GetAssemblyCheckSequencePhysicalSpan(joint));
        double slotThickness = slot.Features.Average(feature => feature.ThicknessSize);
        double jointThickness = joint.Features.Average(feature => feature.ThicknessSize);
        double spanDifference = Math.Abs(slotSpan - jointSpan);
        double thicknessDifference = Math.Abs(slotThickness - jointThickness);
        structurallyCompatible = true;
        return spanDifference + Math.Max(0, thicknessDifference - Math.Max(0.35, jointThickness * 0.35)) * 0.15;
    }

    /// <summary>
    /// Every unordered pair is considered, and the candidate list grows with the square of the
    /// sequence count. confirmedPairs and excludedPairs may be null.
    /// </summary>
    private List<AssemblyCheckRow> AnalyzeAssemblyCheckEdgePairs(IReadOnlyList<AssemblyCheckEdgeSequence> sequences, double matchTolerance, IReadOnlySet<string> confirmedPairs, IReadOnlySet<string> excludedPairs)
    {
        List<AssemblyCheckRow> rows = new List<AssemblyCheckRow>();
        if (sequences.Count < 2)
        {
            return rows;
        }

        var candidates = new List<(AssemblyCheckEdgeSequence First, AssemblyCheckEdgeSequence Second, int Priority, double Score, double KindScore, double Distance, double FacingScore, double MountScore, double SideBySidePenalty, AssemblyCheckComplementarityResult Complementarity)>();
        for (int firstIndex = 0; firstIndex < sequences.Count; firstIndex++)
        {
            AssemblyCheckEdgeSequence first = sequences[firstIndex];
            for (int secondIndex = firstIndex + 1; secondIndex < sequences.Count; secondIndex++)
            {
                AssemblyCheckEdgeSequence second = sequences[secondIndex];
                // Two sequences on the same owner object are never paired, whatever their scores.
                if (ReferenceEquals(first.OwnerItem, second.OwnerItem))
                {
                    continue;
                }

                string pairKey = GetAssemblyCheckPairKey(first, second);
                bool confirmed = confirmedPairs?.Contains(pairKey) ?? false;
                double score = GetAssemblyCheckSequencePairScore(first, second, out bool compatible);
                if (!compatible && !confirmed)
                {
                    continue;
                }

                // A confirmed pair with no usable score gets 0. It therefore sorts ahead on score
                // and passes the threshold check below.
                if (double.IsInfinity(score) || double.IsNaN(score))
                {
                    score = confirmed ? 0 : double.PositiveInfinity;
                }

                // The priority is 0 for a name-confirmed match, 1 when no name rule applies and
                // int.MaxValue for a name contradiction. A contradiction rejects the pair unless
                // it is confirmed.
                int priority = GetAssemblyCheckGeneratedHouseSemanticPriority(first, second);
                if (priority == int.MaxValue && !confirmed)
                {
                    continue;
                }

                double mountScore = GetAssemblyCheckMountDirectionScore(first, second);
                // The side-by-side penalty is folded into the facing score, so it pushes such
                // pairs later in the ordering without rejecting them.
                double sideBySidePenalty = IsAssemblyCheckSideBySideLayoutOnlyPair(first, second) ? 8.0 : 0.0;
                double kindScore = GetAssemblyCheckKindComplementScore(first.Features, second.Features);
                double distance = AssemblyCheckDistance(first.Center, second.Center);
                double facingScore = GetAssemblyCheckFacingScore(first, second) + sideBySidePenalty;
                AssemblyCheckComplementarityResult complementarity = GetAssemblyCheckComplementarity(first.Features, second.Features);
                candidates.Add((first, second, priority, score, kindScore, distance, facingScore, mountScore, sideBySidePenalty, complementarity));
            }
        }

        HashSet<AssemblyCheckEdgeSequence> used = new HashSet<AssemblyCheckEdgeSequence>();
        int pairNumber = 1;
        // Keys apply in this order: confirmed first, then priority, score, mount, facing and kind,
        // then more opposite complementarity, fewer same, fewer unknown and shorter distance.
        // OrderBy is stable, so full ties keep the order of the nested loops.
        var ordered = candidates
            .OrderByDescending(candidate => confirmedPairs?.Contains(GetAssemblyCheckPairKey(candidate.First, candidate.Second)) ?? false)
            .ThenBy(candidate => candidate.Priority)
            .ThenBy(candidate => candidate.Score)
            .ThenBy(candidate => candidate.MountScore)
            .ThenBy(candidate => candidate.FacingScore)
            .ThenBy(candidate => candidate.KindScore)
            .ThenByDescending(candidate => candidate.Complementarity.OppositeCount)
            .ThenBy(candidate => candidate.Complementarity.SameCount)
            .ThenBy(candidate => candidate.Complementarity.UnknownCount)
            .ThenBy(candidate => candidate.Distance);

        foreach (var candidate in ordered)
        {
            AssemblyCheckEdgeSequence first = candidate.First;
            AssemblyCheckEdgeSequence second = candidate.Second;
            double score = candidate.Score;
            AssemblyCheckComplementarityResult complementarity = candidate.Complementarity;
            // Acceptance is greedy: the first surviving candidate for a sequence claims it, and
            // any later candidate involving that sequence is skipped.
            if (used.Contains(first) || used.Contains(second))
            {
                continue;
            }

            string pairKey = GetAssemblyCheckPairKey(first, second);
            // Exclusion is checked before confirmation, so an excluded key is dropped even if it
            // is also confirmed. An excluded candidate claims neither sequence, leaving both free
            // for later candidates.
            if (excludedPairs != null && excludedPairs.Contains(pairKey))
            {
                continue;
            }

            bool confirmed = confirmedPairs?.Contains(pairKey) ?? false;
            // With a tolerance of 0.2 the cut-off is 0.5, and with 0.1 it stays at the floor of
            // 0.35. Unconfirmed scores between the tolerance and this cut-off become warning rows.
            double maximumScore = Math.Max(matchTolerance * 2.5, 0.35);
            if (!confirmed && score > maximumScore)
            {
                continue;
            }

            used.Add(first);
            used.Add(second);
            // First throws on an empty sequence. Sequences from BuildAssemblyCheckEdgeSequences
            // always hold at least one feature, in axis order.
            AssemblyCheckFeature firstFeature = first.Features.First();
            AssemblyCheckFeature secondFeature = second.Features.First();
            string complementarityText = complementarity.ToReportText();
            // Numbers count only accepted pairs, so they stay consecutive in the report.
            int number = pairNumber++;
            if (confirmed)
            {
                // Without a stored setting the confirmed row simply omits the angle and flip text.
                AssemblyGuidePairSetting setting = FindAssemblyGuidePairSetting(pairKey);
                string settingText = setting != null
                    ? $" Angolo {Fmt(setting.MountAngleDegrees)}°{(setting.FlipSecondPanel ? ", secondo pannello capovolto" : string.Empty)}."
                    : string.Empty;
                rows.Add(new AssemblyCheckRow(
                    AssemblyCheckState.Ok,
                    $"✓ Coppia {number} confermata: {first.Label} ↔ {second.Label}",
                    $"Confermata manualmente.{settingText} Incastri/asole: {first.Features.Count} + {second.Features.Count}. Differenza: {Fmt(score)} mm. {complementarityText}",
                    firstFeature,
                    secondFeature,
                    first.Features,
                    second.Features,
                    pairKey,
                    true,
                    number));
            }
            else if (score <= matchTolerance && complementarity.State == AssemblyCheckState.Ok)
            {
                rows.Add(new AssemblyCheckRow(
                    AssemblyCheckState.Ok,
                    $"✓ Coppia {number}: {first.Label} ↔ {second.Label}",
                    $"Incastri/asole: {first.Features.Count} + {second.Features.Count}. Differenza: {Fmt(score)} mm. {complementarityText}",
                    firstFeature,
                    secondFeature,
                    first.Features,
                    second.Features,
                    pairKey,
                    false,
                    number));
            }
            else
            {
                rows.Add(new AssemblyCheckRow(
                    AssemblyCheckState.Warning,
                    $"⚠ Coppia {number}: {first.Label} ↔ {second.Label}: verso da confermare",
                    "Misure e passo compatibili. Differenza: " + Fmt(score) + " mm. " + complementarityText,
                    firstFeature,
                    secondFeature,
                    first.Features,
                    second.Features,
                    pairKey,
                    true,
                    number));
            }
        }

        return rows;
    }

    /// <summary>
    /// Applies only when exactly one side is slot-only and one of its slot items has a name
    /// containing "Casetta tetto" together with "asola fronte" or "asola retro". Every other pair
    /// gets the neutral 1.
    /// </summary>
    private static int GetAssemblyCheckGeneratedHouseSemanticPriority(AssemblyCheckEdgeSequence first, AssemblyCheckEdgeSequence second)
    {
        bool firstIsSlot = IsAssemblyCheckSlotSequence(first);
        bool secondIsSlot = IsAssemblyCheckSlotSequence(second);
        if (firstIsSlot == secondIsSlot)
        {
            return 1;
        }

        AssemblyCheckEdgeSequence slot = firstIsSlot ? first : second;
        AssemblyCheckEdgeSequence panel = firstIsSlot ? second : first;
        // Null names count as empty, and all name tests are case-insensitive substring checks.
        string slotName = slot.Features
            .Select(feature => feature.Item.Name ?? string.Empty)
            .FirstOrDefault(name => name.Contains("Casetta tetto", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(slotName)
            || !slotName.Contains("asola fronte", StringComparison.OrdinalIgnoreCase) && !slotName.Contains("asola retro", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        string panelName = panel.OwnerItem.Name ?? string.Empty;
        bool frontSlot = slotName.Contains("asola fronte", StringComparison.OrdinalIgnoreCase);
        bool frontPanel = panelName.Contains("fronte", StringComparison.OrdinalIgnoreCase) || panelName.Contains("front", StringComparison.OrdinalIgnoreCase);
        bool backPanel = panelName.Contains("retro", StringComparison.OrdinalIgnoreCase) || panelName.Contains("back", StringComparison.OrdinalIgnoreCase);
        // A front slot needs a panel named front or fronte, and a back slot needs retro or back.
        // Otherwise the pair is rejected with int.MaxValue.
        if (frontSlot && !frontPanel || !frontSlot && !backPanel)
        {
            return int.MaxValue;
        }

        bool leftRoof = slotName.Contains("tetto sinistr", StringComparison.OrdinalIgnoreCase) || slotName.Contains("roof left", StringComparison.OrdinalIgnoreCase);
        bool rightRoof = slotName.Contains("tetto destr", StringComparison.OrdinalIgnoreCase) || slotName.Contains("roof right", StringComparison.OrdinalIgnoreCase);
        if (!leftRoof && !rightRoof)
        {
            return 0;
        }

        // The panel angle is folded into [0, 180) before the descending test. For example, a panel
        // at 135° is descending, so a front slot named "tetto sinistr" gets 0 while one named
        // "tetto destr" gets int.MaxValue. Exactly 90° counts as not descending.
        double angle = panel.AngleDegrees;
        while (angle < 0)
        {
            angle += 180.0;
        }

        while (angle >= 180.0)
        {
            angle -= 180.0;
        }

        bool descending = angle > 90.0;
        bool expectedDescending = frontSlot ? leftRoof : rightRoof;
        if (descending != expectedDescending)
        {
            return int.MaxValue;
        }

        return 0;
    }

    /// <summary>
    /// Each side's outward vector runs from its owner item's centre to the sequence centre and is
    /// compared, by dot product clamped at 0, with the direction toward the other sequence.
    /// Example: items centred at (0, 0) and (30, 0) with sequences at (10, 0) and (20, 0) point
    /// straight at each other and score 0. Edges facing away score 2.
    /// </summary>
    private double GetAssemblyCheckMountDirectionScore(AssemblyCheckEdgeSequence a, AssemblyCheckEdgeSequence b)
    {
        Point firstItemCenter = GetAssemblyCheckItemCenter(a.OwnerItem, a.Features);
        Point secondItemCenter = GetAssemblyCheckItemCenter(b.OwnerItem, b.Features);
        Vector firstOutward = a.Center - firstItemCenter;
        Vector secondOutward = b.Center - secondItemCenter;
        Vector towardSecond = b.Center - a.Center;
        // Any zero-length vector gives 2.0, the worst possible score, rather than a division by
        // zero in Normalize.
        if (firstOutward.Length < 0.001 || secondOutward.Length < 0.001 || towardSecond.Length < 0.001)
        {
            return 2.0;
        }

        firstOutward.Normalize();
        secondOutward.Normalize();
        towardSecond.Normalize();
        Vector towardFirst = -towardSecond;
        double firstAlignment = Math.Max(0, Vector.Multiply(firstOutward, towardSecond));
        double secondAlignment = Math.Max(0, Vector.Multiply(secondOutward, towardFirst));
        return 1.0 - firstAlignment + (1.0 - secondAlignment);
    }
}
