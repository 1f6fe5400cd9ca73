/*
 * Holds data types nested in MainWindow for two features: a 3D assembly preview and a second box
 * generator. The preview types pair labelled features of workspace items by number, carry point
 * pairs and anchors, and bundle candidate placements with a score. Most of them are immutable
 * records or readonly structs that only carry values. Two types hold logic: a comparer that treats
 * doubles within 0.0001 as equal, and a divider run whose length never drops below 1. The box
 * generator's state is a mutable settings object whose defaults are set here and overwritten by
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        private sealed partial record AssemblyPreviewPairLabel3D
        {
            /// <summary>
            /// Each field is seeded from the primary constructor parameter of the same name, and
            /// the init accessors below let object initializers or with-expressions replace it
            /// later.
            /// </summary>
            private readonly WorkspaceItem item = Item;
            private readonly System.Windows.Point position = Position;
            private readonly System.Windows.Point start = Start;
            private readonly System.Windows.Point end = End;
            private readonly AssemblyCheckFeatureKind kind = Kind;
            private readonly AssemblyCheckFeatureGender gender = Gender;
            private readonly int pairNumber = PairNumber;
            private readonly bool isSecondSide = IsSecondSide;

            public WorkspaceItem Item
            {
                get => item;
                init => item = value;
            }

            public System.Windows.Point Position
            {
                get => position;
                init => position = value;
            }

            public System.Windows.Point Start
            {
                get => start;
                init => start = value;
            }

            public System.Windows.Point End
            {
                get => end;
                init => end = value;
            }

            public AssemblyCheckFeatureKind Kind
            {
                get => kind;
                init => kind = value;
            }

            public AssemblyCheckFeatureGender Gender
            {
                get => gender;
                init => gender = value;
            }

            public int PairNumber
            {
                get => pairNumber;
                init => pairNumber = value;
            }

            public bool IsSecondSide
            {
                get => isSecondSide;
                init => isSecondSide = value;
            }

            /// <summary>
            /// Returns the eight values in the same order as the properties, so positional patterns
            /// and tuple-style deconstruction of a label work.
            /// </summary>
            public void Deconstruct(out WorkspaceItem Item, out System.Windows.Point Position, out System.Windows.Point Start, out System.Windows.Point End, out AssemblyCheckFeatureKind Kind, out AssemblyCheckFeatureGender Gender, out int PairNumber, out bool IsSecondSide)
            {
                Item = this.Item;
                Position = this.Position;
                Start = this.Start;
                End = this.End;
                Kind = this.Kind;
                Gender = this.Gender;
                PairNumber = this.PairNumber;
                IsSecondSide = this.IsSecondSide;
            }
        }

        /// <summary>
        /// Joins two items that share one pair number, with each side's labels held in its own
        /// list.
        /// </summary>
        private sealed record AssemblyPreviewPairEdge3D(
            int PairNumber,
            WorkspaceItem FirstItem,
            IReadOnlyList<AssemblyPreviewPairLabel3D> FirstLabels,
            WorkspaceItem SecondItem,
            IReadOnlyList<AssemblyPreviewPairLabel3D> SecondLabels);

        /// <summary>
        /// Readonly struct pairing a point on the moving item with its matching target point,
        /// copied by value wherever it is passed.
        /// </summary>
        private readonly struct AssemblyPreviewMatePointPair
        {
            public AssemblyPreviewMatePointPair(Point3D moving, Point3D target)
            {
                Moving = moving;
                Target = target;
            }

            public Point3D Moving { get; }

            public Point3D Target { get; }
        }

        /// <summary>
        /// Bundles one possible placement of Item relative to TargetItem; Score and ConstraintCount
        /// are stored as given, and no ordering between candidates is defined here.
        /// </summary>
        private sealed record AssemblyPreviewMountCandidate(
            WorkspaceItem Item,
            Transform3D Transform,
            double Score,
            WorkspaceItem TargetItem,
            int ConstraintCount);

        /// <summary>
        /// Keeps the transform applied to the target next to both label lists, so one edge can be
        /// checked again without looking up the target.
        /// </summary>
        private sealed record AssemblyPreviewMountedConstraint(
            AssemblyPreviewPairEdge3D Edge,
            WorkspaceItem TargetItem,
            Transform3D TargetTransform,
            IReadOnlyList<AssemblyPreviewPairLabel3D> MovingLabels,
            IReadOnlyList<AssemblyPreviewPairLabel3D> TargetLabels);

        /// <summary>
        /// Pairs a number with a source point, a target point and the target's normal.
        /// </summary>
        private readonly struct AssemblyPreviewNumberAnchor
        {
            public AssemblyPreviewNumberAnchor(int pairNumber, Point3D source, Point3D target, Vector3D targetNormal)
            {
                PairNumber = pairNumber;
                Source = source;
                Target = target;
                TargetNormal = targetNormal;
            }

            public int PairNumber { get; }

            public Point3D Source { get; }

            public Point3D Target { get; }

            public Vector3D TargetNormal { get; }
        }

        private readonly struct AssemblyPreviewEdgeScore
        {
            public AssemblyPreviewEdgeScore(double score, double centerDistance)
            {
                Score = score;
                CenterDistance = centerDistance;
            }

            public double Score { get; }

            public double CenterDistance { get; }
        }

        /// <summary>
        /// Treats values within 0.0001 as equal. For example, 1.00005 against 1.0 gives 0, while
        /// 1.0002 against 1.0 gives 1. A NaN on either side fails both tests and yields 1.
        /// </summary>
        private sealed class AssemblyPreviewDoubleComparer : IComparer<double>
        {
            public int Compare(double x, double y)
            {
                double diff = x - y;
                if (Math.Abs(diff) <= 0.0001)
                {
                    return 0;
                }

                return diff < 0d ? -1 : 1;
            }
        }

        /// <summary>
        /// Settings are plain get/set properties with no validation, so ranges such as positive
        /// sizes or non-negative divider counts are not enforced here.
        /// </summary>
        private sealed class BoxGenerator2State
        {
            public bool OpenTop { get; set; }

            public int DividersX { get; set; }

            public int DividersY { get; set; }

            public bool PatternEnabled { get; set; }

            public bool PatternTop { get; set; }

            public bool PatternBottom { get; set; }

            public Box2PreviewMode PreviewMode { get; set; }

            public bool PreviewIsInteracting { get; set; }

            /// <summary>
            /// Default box size is 160 wide, 100 deep and 80 high, with a wall thickness of 3.
            /// </summary>
            public double Width { get; set; } = 160d;

            public double Depth { get; set; } = 100d;

            public double Height { get; set; } = 80d;

            public double Thickness { get; set; } = 3d;

            public double Kerf { get; set; } = 0.1;

            public double Tolerance { get; set; } = 0.1;

            public double Gap { get; set; } = 12d;

            public bool UseInternalMeasures { get; set; } = true;

            public bool UseFingerJoints { get; set; } = true;

            public bool CenterOnMachine { get; set; } = true;

            /// <summary>
            /// The fraction lists are read-only references but their contents can change, and
            /// nothing here ties their counts to DividersX or DividersY.
            /// </summary>
            public List<double> DividerXFractions { get; } = new List<double>();

            public List<double> DividerYFractions { get; } = new List<double>();

            /// <summary>
            /// Ordinal comparison makes segment keys match case-sensitively and character by
            /// character, with no culture rules.
            /// </summary>
            public HashSet<string> RemovedDividerSegments { get; } = new HashSet<string>(StringComparer.Ordinal);

            public bool AddBottomGuideLines { get; set; } = true;

            public Box2PatternKind PatternKind { get; set; } = Box2PatternKind.Hex;

            public double PatternCellSize { get; set; } = 10d;

            public double PatternWallThickness { get; set; } = 1.2;

            public double PatternFrameWidth { get; set; } = 3d;

            public bool PatternFrontBack { get; set; } = true;

            public bool PatternLeftRight { get; set; } = true;

            public double PreviewZoom { get; set; } = 1d;

            /// <summary>
            /// Preview camera starts at a yaw of -35 degrees, a pitch of 25 degrees and a zoom of
            /// 1.
            /// </summary>
            public double PreviewYawDegrees { get; set; } = -35d;

            public double PreviewPitchDegrees { get; set; } = 25d;
        }

        /// <summary>
        /// Describes a divider spanning segment indices StartSegmentIndex through EndSegmentIndex,
        /// lying between the positions From and To.
        /// </summary>
        private readonly struct Box2DividerRun
        {
            public Box2DividerRun(int startSegmentIndex, int endSegmentIndex, double from, double to)
            {
                StartSegmentIndex = startSegmentIndex;
                EndSegmentIndex = endSegmentIndex;
                From = from;
                To = to;
            }

            public int StartSegmentIndex { get; }

            public int EndSegmentIndex { get; }

            public double From { get; }

            public double To { get; }

            /// <summary>
            /// Clamped to at least 1. From 10 to 10.4 gives 1, from 10 to 40 gives 30, and a run
            /// with To before From also gives 1.
            /// </summary>
            public double Length => Math.Max(1d, To - From);
        }
    }
}
