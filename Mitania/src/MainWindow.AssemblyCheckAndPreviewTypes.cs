/*
 * Defines the immutable records that carry data for the assembly check and the 3D assembly
 * preview. Edge sequences group checked features along one owner item's edge, and sequence keys
 * identify such edges by value. Complementarity results count how paired features face each other
 * and turn those counts into an Italian report line. Preview panel records hold each item's
 * outline, holes and bounds, and the build result bundles those panels with lookups from features
 * to their owner items.
 */
using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;




namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Groups a list of features on one owner item with their gaps and total span, placed by a
        /// center point and an angle in degrees.
        /// </summary>
        private sealed record AssemblyCheckEdgeSequence(
        string Label,
        IReadOnlyList<AssemblyCheckFeature> Features,
        double[] Gaps,
        double TotalSpan,
        Point Center,
        WorkspaceItem OwnerItem,
        double AngleDegrees);

        /// <summary>
        /// Record struct equality compares all four properties, so two results match only when the
        /// state and every count agree.
        /// </summary>
        private readonly record struct AssemblyCheckComplementarityResult
        {
            public AssemblyCheckComplementarityResult(
                AssemblyCheckState State,
                int OppositeCount,
                int SameCount,
                int UnknownCount)
            {
                this.State = State;
                this.OppositeCount = OppositeCount;
                this.SameCount = SameCount;
                this.UnknownCount = UnknownCount;
            }

            public AssemblyCheckState State { get; init; }
            public int OppositeCount { get; init; }
            public int SameCount { get; init; }
            public int UnknownCount { get; init; }

            /// <summary>
            /// The Ok message shows only the opposite count. Error lists same-direction pairs
            /// first. Every other state falls to the last arm, which says the check is
            /// informational and does not block assembly.
            /// </summary>
            public string ToReportText()
            {
                return State switch
                {
                    AssemblyCheckState.Ok =>
                        $"Verso incastri OK: {OppositeCount} maschio↔femmina.",

                    AssemblyCheckState.Error =>
                        $"Verso incastri incompatibile: {SameCount} coppie stesso verso, {OppositeCount} opposte, {UnknownCount} non classificate.",

                    _ =>
                        $"Verso incastri non certo: {OppositeCount} opposte, {SameCount} stesso verso, {UnknownCount} non classificate. Controllo informativo, non blocca il montaggio."
                };
            }

            /// <summary>
            /// Allows tuple-style unpacking, for example var (state, opposite, same, unknown) =
            /// result.
            /// </summary>
            public void Deconstruct(
                out AssemblyCheckState State,
                out int OppositeCount,
                out int SameCount,
                out int UnknownCount)
            {
                State = this.State;
                OppositeCount = this.OppositeCount;
                SameCount = this.SameCount;
                UnknownCount = this.UnknownCount;
            }
        }

        /// <summary>
        /// Value equality compares the doubles exactly, so angles or offsets that differ only by
        /// rounding, such as 90.0 and 89.9999999, produce different keys.
        /// </summary>
        private readonly record struct AssemblyCheckSequenceKey
        {
            public AssemblyCheckSequenceKey(
                string OwnerKey,
                double AngleDegrees,
                double LineOffset)
            {
                this.OwnerKey = OwnerKey;
                this.AngleDegrees = AngleDegrees;
                this.LineOffset = LineOffset;
            }

            public string OwnerKey { get; init; }
            public double AngleDegrees { get; init; }
            public double LineOffset { get; init; }

            public void Deconstruct(
                out string OwnerKey,
                out double AngleDegrees,
                out double LineOffset)
            {
                OwnerKey = this.OwnerKey;
                AngleDegrees = this.AngleDegrees;
                LineOffset = this.LineOffset;
            }
        }

        /// <summary>
        /// Outline is the panel contour, Holes are inner contours, and Bounds and Label travel with
        /// the item for the preview.
        /// </summary>
        private sealed record AssemblyPreviewPanel3D(
            WorkspaceItem Item,
            IReadOnlyList<Point> Outline,
            IReadOnlyList<IReadOnlyList<Point>> Holes,
            Rect Bounds,
            string Label);

        /// <summary>
        /// Besides the panels, maps each feature item to its owner item and lists, per owner, the
        /// surface feature contours as point lists.
        /// </summary>
        private sealed record AssemblyPreviewPanelBuildResult(
        IReadOnlyList<AssemblyPreviewPanel3D> Panels,
        IReadOnlyDictionary<WorkspaceItem, WorkspaceItem> FeatureOwnerMap,
        IReadOnlyDictionary<WorkspaceItem, IReadOnlyList<IReadOnlyList<Point>>> SurfaceFeaturesByOwner);

        private sealed partial record AssemblyPreviewPairLabel3D(
            WorkspaceItem Item,
            Point Position,
            Point Start,
            Point End,
            AssemblyCheckFeatureKind Kind,
            AssemblyCheckFeatureGender Gender,
            int PairNumber,
            bool IsSecondSide);
    }
}
