/*
 * Lets a shortcut editor row capture, normalize and show a primary and a secondary gesture, and
 * declares the data types used when building laser paths, checking generated G-code and estimating
 * job time. Capture asks the owning editor for a gesture. A null result leaves the row unchanged,
 * and an empty result clears one slot. Any other result goes back to the owner's TryAssignGesture.
 * Every setter normalizes text with the definition's RequiresModifier flag, clears a secondary
 * that matches the primary, and then redraws both buttons. The report and estimate classes derive
 * their status and totals from the lists and numbers stored in them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Point = System.Windows.Point;

namespace Mitania;

public partial class MainWindow : Window
{
    private sealed partial class ShortcutSettingsEditor
    {
        private sealed partial class ShortcutEditorRow
        {
            /// <summary>
            /// The secondary flag picks the slot. Only a non-empty gesture goes through
            /// TryAssignGesture, so the owner decides whether it is applied there.
            /// </summary>
            private void Capture(bool secondary)
            {
                var value = _owner.CaptureGesture(Definition);
                if (value is null)
                {
                    return;
                }

                // An empty capture clears only the targeted slot directly, skipping the owner's
                // assignment logic.
                if (value.Length == 0)
                {
                    if (secondary)
                    {
                        SetSecondary(string.Empty);
                    }
                    else
                    {
                        SetPrimary(string.Empty);
                    }

                    return;
                }

                _owner.TryAssignGesture(this, secondary, value);
            }

            /// <summary>
            /// Both texts are normalized first and then compared ignoring case. If they differ only
            /// in letter case, the secondary is dropped, so a row never shows the same gesture
            /// twice.
            /// </summary>
            public void SetGestures(string primary, string secondary)
            {
                PrimaryGesture = NormalizeShortcutGestureText(primary, Definition.RequiresModifier);
                SecondaryGesture = NormalizeShortcutGestureText(secondary, Definition.RequiresModifier);
                if (string.Equals(PrimaryGesture, SecondaryGesture, StringComparison.OrdinalIgnoreCase))
                {
                    SecondaryGesture = string.Empty;
                }

                RefreshButtons();
            }

            /// <summary>
            /// When the new primary equals the current secondary, the secondary is the one cleared
            /// and the primary is kept.
            /// </summary>
            public void SetPrimary(string value)
            {
                PrimaryGesture = NormalizeShortcutGestureText(value, Definition.RequiresModifier);
                if (string.Equals(PrimaryGesture, SecondaryGesture, StringComparison.OrdinalIgnoreCase))
                {
                    SecondaryGesture = string.Empty;
                }

                RefreshButtons();
            }

            /// <summary>
            /// A secondary equal to the current primary is discarded right after being set, which
            /// leaves the slot empty.
            /// </summary>
            public void SetSecondary(string value)
            {
                SecondaryGesture = NormalizeShortcutGestureText(value, Definition.RequiresModifier);
                if (string.Equals(PrimaryGesture, SecondaryGesture, StringComparison.OrdinalIgnoreCase))
                {
                    SecondaryGesture = string.Empty;
                }

                RefreshButtons();
            }

            /// <summary>
            /// An empty or whitespace gesture is drawn with normal weight at 0.72 opacity. A set
            /// gesture is drawn semibold at full opacity. The caption text comes from
            /// FormatShortcutGesture.
            /// </summary>
            private void RefreshButtons()
            {
                _primaryButton.Content = FormatShortcutGesture(PrimaryGesture);
                _secondaryButton.Content = FormatShortcutGesture(SecondaryGesture);
                _primaryButton.FontWeight = string.IsNullOrWhiteSpace(PrimaryGesture)
                    ? System.Windows.FontWeights.Normal
                    : System.Windows.FontWeights.SemiBold;
                _secondaryButton.FontWeight = string.IsNullOrWhiteSpace(SecondaryGesture)
                    ? System.Windows.FontWeights.Normal
                    : System.Windows.FontWeights.SemiBold;
                _primaryButton.Opacity = string.IsNullOrWhiteSpace(PrimaryGesture) ? 0.72d : 1d;
                _secondaryButton.Opacity = string.IsNullOrWhiteSpace(SecondaryGesture) ? 0.72d : 1d;
            }
        }
    }

    private readonly record struct CutTabInterval(double Start, double End);

    /// <summary>
    /// Power is kept both as a percentage and as an integer value, next to the work speed and a
    /// laser mode command string.
    /// </summary>
    private readonly record struct LaserPathSettings(double PowerPercent, int PowerValue, double WorkSpeed, string LaserModeCommand);

    /// <summary>
    /// SourceIndex records which source item produced the segment, alongside its endpoints, angle,
    /// settings and operation kind.
    /// </summary>
    private readonly record struct MachineEngraveSegment(
        Point First,
        Point Second,
        double AngleRadians,
        LaserPathSettings Settings,
        OperationKind Operation,
        int SourceIndex);

    private readonly record struct MachineEngraveProjectedSegment(
        Point LowPoint,
        Point HighPoint,
        double MinU,
        double MaxU,
        double Row,
        LaserPathSettings Settings,
        int SourceIndex);

    /// <summary>
    /// Errors take priority. Any error yields the BLOCCATO label even when warnings exist, and OK
    /// appears only when both lists are empty.
    /// </summary>
    private sealed class GeneratedGCodeComparisonReport
    {
        public bool HasErrors => Errors.Count > 0;

        public bool HasWarnings => Warnings.Count > 0;

        public string StatusLabel => HasErrors
            ? "G-code check: BLOCCATO"
            : HasWarnings
                ? "G-code check: warning"
                : "G-code check: OK";

        public List<string> Errors { get; } = new();

        public List<string> Warnings { get; } = new();

        /// <summary>
        /// Starts as the shared static Empty instance. Because its setters are public, values
        /// written through this default reach every holder of Empty.
        /// </summary>
        public GeneratedGCodeExecutionStats Stats { get; set; } = GeneratedGCodeExecutionStats.Empty;

        /// <summary>
        /// Rect.Empty marks bounds not yet known. In WPF, a union of Rect.Empty with another rect
        /// gives that rect.
        /// </summary>
        public Rect ExpectedWorkBounds { get; set; } = Rect.Empty;
    }

    private sealed class GeneratedGCodeExecutionStats
    {
        /// <summary>
        /// One shared instance created once, not a fresh object on each access.
        /// </summary>
        public static readonly GeneratedGCodeExecutionStats Empty = new();

        public int RapidMoveCount { get; set; }

        public int WorkMoveCount { get; set; }

        public int ArcMoveCount { get; set; }

        public int LaserOnCount { get; set; }

        public int LaserOffCount { get; set; }

        public int UnsafeRapidWithLaserOnCount { get; set; }

        public double RapidDistanceMm { get; set; }

        public double InitialRapidDistanceMm { get; set; }

        public double BetweenPathRapidDistanceMm { get; set; }

        public double FinalReturnHomeRapidDistanceMm { get; set; }

        public double PoweredWorkDistanceMm { get; set; }

        public Rect WorkBounds { get; set; } = Rect.Empty;
    }

    /// <summary>
    /// The counters are kept separately from the message lists. HasErrors and HasWarnings look only
    /// at the lists, so a nonzero count with no message still reports no error.
    /// </summary>
    private sealed class StrictGCodeValidationResult
    {
        public int UnknownCommandCount { get; set; }

        public int SuspiciousFeedCount { get; set; }

        public int SuspiciousPowerCount { get; set; }

        public int OutsideCoordinateCount { get; set; }

        public int RapidSequenceIssueCount { get; set; }

        public int WorkMoveWithoutLaserCount { get; set; }

        public bool HasErrors => Errors.Count > 0;

        public bool HasWarnings => Warnings.Count > 0;

        public List<string> Errors { get; } = new();

        public List<string> Warnings { get; } = new();
    }

    private sealed class MainLaserRuntimeEstimateProfile
    {
        public double TotalLineSeconds { get; init; }

        /// <summary>
        /// Derived from the array length, so the default empty array gives 0.
        /// </summary>
        public int ExecutableLineCount => CumulativeLineSeconds.Length;

        public LaserJobTimeEstimate DetailedEstimate { get; init; } = LaserJobTimeEstimate.Empty;

        public double[] CumulativeLineSeconds { get; init; } = Array.Empty<double>();
    }

    /// <summary>
    /// Every motion input is init-only. Only EstimatedSeconds can be written after construction.
    /// </summary>
    private sealed class MainLaserEstimatedMotion
    {
        public int LineIndex { get; init; }

        public double LengthMm { get; init; }

        public double SpeedMmPerSecond { get; init; }

        public bool IsRapid { get; init; }

        public double StartDirectionX { get; init; }

        public double StartDirectionY { get; init; }

        public double EndDirectionX { get; init; }

        public double EndDirectionY { get; init; }

        public double EstimatedSeconds { get; set; }
    }

    private sealed class LaserJobTimeEstimate
    {
        /// <summary>
        /// Returns a new object on each access, so changing one Empty result does not affect
        /// another.
        /// </summary>
        public static LaserJobTimeEstimate Empty => new();

        public double TravelDistanceMm { get; set; }

        public double CutDistanceMm { get; set; }

        public double EngraveDistanceMm { get; set; }

        public double TravelSeconds { get; set; }

        public double WorkSeconds { get; set; }

        public double MotionOverheadSeconds { get; set; }

        public double SerialOverheadSeconds { get; set; }

        public double StopStartSeconds { get; set; }

        public double DwellSeconds { get; set; }

        public double FixedSafetySeconds { get; set; }

        public int RapidMoveCount { get; set; }

        public int WorkSegmentCount { get; set; }

        public int ExecutedPathCount { get; set; }

        public int CutPathCount { get; set; }

        public int EngravePathCount { get; set; }

        public int PassCount { get; set; }

        /// <summary>
        /// Sums the seven time components and floors the result at 0. Components totalling -5
        /// seconds give 0.
        /// </summary>
        public double BaseTotalSeconds => Math.Max(
            0d,
            TravelSeconds + WorkSeconds + MotionOverheadSeconds + SerialOverheadSeconds + StopStartSeconds + DwellSeconds + FixedSafetySeconds);

        /// <summary>
        /// Ignores TimeCorrectionFactor, unlike TotalTime.
        /// </summary>
        public TimeSpan RawTotalTime => TimeSpan.FromSeconds(BaseTotalSeconds);

        public TimeSpan TotalTime
        {
            get
            {
                // A factor that is zero, negative, NaN or infinite falls back to 1. The factor is
                // then clamped to 0.25..4. For example, 100 base seconds with a factor of 10 gives
                // 400 seconds.
                var factor = TimeCorrectionFactor <= 0d || !double.IsFinite(TimeCorrectionFactor) ? 1d : TimeCorrectionFactor;
                return TimeSpan.FromSeconds(BaseTotalSeconds * Math.Clamp(factor, 0.25, 4d));
            }
        }

        /// <summary>
        /// The default of 1 leaves TotalTime equal to RawTotalTime.
        /// </summary>
        public double TimeCorrectionFactor { get; set; } = 1d;
    }

    private sealed partial class LaserPowerSpeedPresetConfiguration
    {
        public bool UseCustomCellGap { get; set; }

        public bool IncludeTestInformation { get; set; }
    }
}
