/*
 * Turns a sampled machine path into a plan of straight and circular-arc G-code primitives.
 * BuildGCodeArcPlan resolves fit settings from the job options and the effective speed, then
 * checks whether the path may use arcs at all. If it may, it walks the path greedily:
 * TryFindLongestGCodeArc grows an end index, and TryFitGCodeArcCandidate accepts a span only if
 * its least-squares circle passes the radial, sagitta, winding, sweep and tangent tests. An
 * accepted arc jumps the walk to its end; otherwise one straight segment is emitted. Separate
 * static helpers flatten Bezier items to points, rebuild arcs from I/J offsets, and grow bounds to
 * cover an arc's axis extremes.
 */
using System.IO.Compression;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using Media = System.Windows.Media;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using static Mitania.MainWindow;
#pragma warning disable CS8602

namespace Mitania;

public partial class MainWindow : Window
{
	private static GCodeArcPlan BuildGCodeArcPlan(IReadOnlyList<Point> machinePath, LaserPlannedPath plannedPath, LaserJobOptions options, double effectiveSpeedMmPerMinute)
	{
		// The settings may upgrade the mode, so the plan records the effective values rather than
		// the ones in the options.
		GCodeArcFitSettings settings = ResolveGCodeArcFitSettings(machinePath, plannedPath, options, effectiveSpeedMmPerMinute);
		GCodeArcPlan plan = new GCodeArcPlan
		{
			EffectiveMode = settings.Mode,
			EffectiveToleranceMm = settings.ToleranceMm,
			AutomaticHighSpeedRecognition = settings.AutomaticHighSpeedRecognition
		};

		if (!CanFitGCodeArcs(machinePath, plannedPath, options, settings))
		{
			AddLinearPrimitives(plan, machinePath);
			return plan;
		}

		int index = 0;
		while (index < machinePath.Count - 1)
		{
			if (TryFindLongestGCodeArc(machinePath, index, settings, out GCodeArcCandidate candidate))
			{
				plan.Primitives.Add(new GCodePathPrimitive(
					true,
					candidate.StartIndex,
					candidate.EndIndex,
					candidate.Center,
					candidate.Clockwise,
					candidate.SweepRadians));
				// The next search starts at the arc's last point, so consecutive primitives share
				// endpoints.
				index = candidate.EndIndex;
				continue;
			}

			// No arc starts here, so the walk advances by a single straight segment.
			plan.Primitives.Add(new GCodePathPrimitive(
				false,
				index,
				index + 1,
				new Point(),
				false,
				0.0));
			index++;
		}

		return plan;
	}

	private static GCodeArcFitSettings ResolveGCodeArcFitSettings(
		IReadOnlyList<Point> machinePath,
		LaserPlannedPath plannedPath,
		LaserJobOptions options,
		double effectiveSpeedMmPerMinute)
	{
		GCodeArcFitMode mode = options.ArcFitMode;
		bool automaticHighSpeedRecognition = false;
		// High-speed handling needs the adaptive option and a finite speed of at least 5000
		// mm/min; NaN or infinite speeds never qualify.
		bool highSpeed = options.AdaptiveHighSpeedOptimization
			&& double.IsFinite(effectiveSpeedMmPerMinute)
			&& effectiveSpeedMmPerMinute >= 5000.0;
		// Only ExactGeometryOnly is upgraded automatically; Off and an explicitly chosen
		// AdvancedRecognition are left as configured.
		if (mode == GCodeArcFitMode.ExactGeometryOnly
			&& highSpeed
			&& IsHighSpeedArcRecognitionCandidate(machinePath, plannedPath))
		{
			mode = GCodeArcFitMode.AdvancedRecognition;
			automaticHighSpeedRecognition = true;
		}

		double toleranceMm = Math.Clamp(options.ArcFitToleranceMm, 0.001, 0.5);
		if (plannedPath.Operation == OperationKind.Engrave)
		{
			// Engraving caps the tolerance at 0.015 mm, so the speed-based widening below applies
			// only to the other operations.
			toleranceMm = Math.Min(toleranceMm, 0.015);
		}
		else if (mode == GCodeArcFitMode.AdvancedRecognition && highSpeed)
		{
			// The effective tolerance grows with speed from .025mm at
			// 5000mm/min up to .060mm at 20000mm/min; a larger configured
			// tolerance still wins.
			double speedRatio = Math.Clamp((effectiveSpeedMmPerMinute - 5000.0) / (20000.0 - 5000.0), 0.0, 1.0);
			// Example: at 12500 mm/min the ratio is 7500/15000 = 0.5, giving 0.025 + 0.035 × 0.5 =
			// 0.0425 mm, which replaces a configured 0.02 mm.
			double highSpeedToleranceMm = 0.025 + (0.060 - 0.025) * speedRatio;
			toleranceMm = Math.Max(toleranceMm, highSpeedToleranceMm);
		}
		// The minimum sweep is clamped to 1–170 degrees before conversion to radians.
		double minimumSweepRadians = Math.Clamp(options.ArcMinimumSweepDegrees, 1.0, 170.0) * Math.PI / 180.0;
		if (automaticHighSpeedRecognition)
		{
			// Automatic recognition allows sweeps down to 5 degrees even when the configured
			// minimum is larger.
			minimumSweepRadians = Math.Min(minimumSweepRadians, 5.0 * Math.PI / 180.0);
		}
		// Tangent agreement must be within 3 degrees in automatic mode and within 6 degrees
		// otherwise; the minimum radius is clamped to 0.05–100000 mm.
		double maximumTangentErrorRadians = (automaticHighSpeedRecognition ? 3.0 : 6.0) * Math.PI / 180.0;
		return new GCodeArcFitSettings(
			mode,
			toleranceMm,
			Math.Clamp(options.ArcMinimumRadiusMm, 0.05, 100000.0),
			minimumSweepRadians,
			maximumTangentErrorRadians,
			automaticHighSpeedRecognition,
			IsTrustedSmoothCurveSource(plannedPath.SourceItem));
	}

	/// <summary>
	/// Applies the same operation, power-override and raster exclusions as CanFitGCodeArcs and
	/// needs at least five points.
	/// </summary>
	private static bool IsHighSpeedArcRecognitionCandidate(
		IReadOnlyList<Point> machinePath,
		LaserPlannedPath plannedPath)
	{
		if (machinePath.Count < 5
			|| plannedPath.Operation is not (OperationKind.Engrave or OperationKind.Cut)
			|| plannedPath.SegmentPowerPercentOverrides.Count > 0
			|| plannedPath.SourceItem.IsRasterPowerLine
			|| plannedPath.SourceItem.IsRasterEngraveSource)
		{
			return false;
		}

		if (IsTrustedSmoothCurveSource(plannedPath.SourceItem))
		{
			return true;
		}

		// Other paths need repeated direction changes, so ordinary long
		// straight cuts stay linear.
		int meaningfulDirectionChanges = 0;
		Vector? previousDirection = null;
		for (int index = 1; index < machinePath.Count; index++)
		{
			Vector direction = machinePath[index] - machinePath[index - 1];
			// Steps of 0.001 mm or less are skipped without replacing previousDirection, so
			// duplicate points cannot count as turns.
			if (direction.Length <= 0.001)
			{
				continue;
			}
			direction.Normalize();
			if (previousDirection != null)
			{
				double cross = Math.Abs(previousDirection.Value.X * direction.Y - previousDirection.Value.Y * direction.X);
				double dot = previousDirection.Value.X * direction.X + previousDirection.Value.Y * direction.Y;
				// Both limits correspond to about 0.002 rad (about 0.11 degrees), since
				// acos(0.999998) ≈ 0.002. The dot test also catches reversals, where the cross
				// product is near zero.
				if (cross > 0.002 || dot < 0.999998)
				{
					meaningfulDirectionChanges++;
					if (meaningfulDirectionChanges >= 3)
					{
						return true;
					}
				}
			}
			previousDirection = direction;
		}

		return false;
	}

	/// <summary>
	/// Stricter than IsTrustedSmoothCurveSource: these are the only sources arcs may be fitted to
	/// in ExactGeometryOnly mode.
	/// </summary>
	private static bool IsNativeCircularArcSource(WorkspaceItem? item)
	{
		if (item == null)
		{
			return false;
		}

		if (item.Kind == WorkspaceItemKind.Circle)
		{
			return true;
		}

		if (item.Kind == WorkspaceItemKind.Ellipse)
		{
			// Only an ellipse that is really a circle counts.
			double maxDimension = Math.Max(Math.Abs(item.Width), Math.Abs(item.Height));
			// Example: a 40 × 40.01 ellipse gets tolerance max(0.01, 40.01 × 0.0005) ≈ 0.020, and
			// its 0.01 difference passes as a circle.
			double tolerance = Math.Max(0.01, maxDimension * 0.0005);
			return Math.Abs(Math.Abs(item.Width) - Math.Abs(item.Height)) <= tolerance;
		}

		if (item.Kind == WorkspaceItemKind.Rectangle)
		{
			// A rectangle counts only with rounded corners, no joint geometry and no text curve
			// applied.
			return !RectangleHasJointGeometry(item)
				&& Math.Abs(item.TextCurveAmount) <= 0.001
				&& HasAnyRoundedShapeCornerTreatment(item);
		}

		if (item.Kind == WorkspaceItemKind.Polyline
			&& item.IsClosedPolyline
			&& IsCornerEditableClosedPolyline(item)
			&& HasAnyRoundedShapeCornerTreatment(item))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Broader than IsNativeCircularArcSource: any ellipse, text, or polyline with Bezier segments
	/// counts. Trusted sources get a smaller minimum span and skip the sagitta test during fitting.
	/// </summary>
	private static bool IsTrustedSmoothCurveSource(WorkspaceItem? item)
	{
		if (item == null)
		{
			return false;
		}

		if (item.Kind is WorkspaceItemKind.Ellipse or WorkspaceItemKind.Circle or WorkspaceItemKind.Text)
		{
			return true;
		}

		if (item.Kind == WorkspaceItemKind.Polyline)
		{
			if (item.BezierSegments.Count > 0)
			{
				return true;
			}

			if (item.IsClosedPolyline
				&& HasAnyRoundedShapeCornerTreatment(item)
				&& IsCornerEditableClosedPolyline(item))
			{
				return true;
			}
		}

		// Rounded rectangles also count as smooth curves.
		return item.Kind == WorkspaceItemKind.Rectangle
			&& HasAnyRoundedShapeCornerTreatment(item);
	}

	/// <summary>
	/// Segment coordinates are relative to the item's X/Y and are translated to absolute points. An
	/// item without Bezier segments yields an empty list.
	/// </summary>
	private static List<Point> BuildAdaptiveBezierCamToolPath(
		WorkspaceItem item,
		double flattenToleranceMm = 0.015)
	{
		List<Point> points = new();
		if (item == null || item.BezierSegments.Count == 0)
		{
			return points;
		}

		double toleranceMm = Math.Clamp(flattenToleranceMm, 0.002, 0.2);
		for (int segmentIndex = 0; segmentIndex < item.BezierSegments.Count; segmentIndex++)
		{
			BezierPathSegment segment = item.BezierSegments[segmentIndex];
			Point start = new(item.X + segment.Start.X, item.Y + segment.Start.Y);
			Point control1 = new(item.X + segment.Control1.X, item.Y + segment.Control1.Y);
			Point control2 = new(item.X + segment.Control2.X, item.Y + segment.Control2.Y);
			Point end = new(item.X + segment.End.X, item.Y + segment.End.Y);

			// A segment's start is added only for the first segment or when it lies more than
			// 0.001 mm from the previous end, so joined segments do not repeat a point.
			if (points.Count == 0)
			{
				points.Add(start);
			}
			else if (!ArePointsNear(points[^1], start, 0.001))
			{
				points.Add(start);
			}

			AppendAdaptiveBezierCamSegment(points, start, control1, control2, end, toleranceMm, 0);
		}

		// Closed items get their first point appended unless the path already ends within 0.001 mm
		// of it.
		if (item.IsClosedPolyline && points.Count >= 3 && !ArePointsNear(points[0], points[^1], 0.001))
		{
			points.Add(points[0]);
		}

		return points;
	}

	/// <summary>
	/// Passes the starting recursion depth through to the shared cubic flattener.
	/// </summary>
	private static void AppendAdaptiveBezierCamSegment(List<Point> target, Point start, Point control1, Point control2, Point end, double toleranceMm, int depth)
	{
		AppendAdaptiveCubicCurvePoints(target, start, control1, control2, end, toleranceMm, depth);
	}

	/// <summary>
	/// Perpendicular distance is the cross product's magnitude divided by the line length. Example:
	/// line (0,0)-(2,0) and point (1,3) give |2·3 − 0·1| / 2 = 3. A degenerate line falls back to
	/// the distance from its start.
	/// </summary>
	private static double DistancePointToInfiniteLine(Point point, Point lineStart, Point lineEnd)
	{
		Vector line = lineEnd - lineStart;
		double length = line.Length;
		if (length <= 0.000000001)
		{
			return (point - lineStart).Length;
		}
		Vector relative = point - lineStart;
		return Math.Abs(line.X * relative.Y - line.Y * relative.X) / length;
	}

	/// <summary>
	/// Emits one straight primitive for each consecutive point pair.
	/// </summary>
	private static void AddLinearPrimitives(GCodeArcPlan plan, IReadOnlyList<Point> machinePath)
	{
		for (int index = 0; index < machinePath.Count - 1; index++)
		{
			plan.Primitives.Add(new GCodePathPrimitive(false, index, index + 1, new Point(), false, 0.0));
		}
	}

	private static bool CanFitGCodeArcs(
		IReadOnlyList<Point> machinePath,
		LaserPlannedPath plannedPath,
		LaserJobOptions options,
		GCodeArcFitSettings fitSettings)
	{
		// Strict mode only fits arcs on native circular sources.
		int minimumPoints = fitSettings.Mode == GCodeArcFitMode.ExactGeometryOnly ? 3 : 4;
		// Off mode, rotary jobs and paths shorter than the mode's minimum (3 points exact, 4
		// otherwise) stay linear.
		if (fitSettings.Mode == GCodeArcFitMode.Off
			|| options.RotaryEnabled
			|| machinePath.Count < minimumPoints)
		{
			return false;
		}

		if (plannedPath.Operation is not (OperationKind.Engrave or OperationKind.Cut))
		{
			return false;
		}

		// Paths with per-segment power overrides and raster-derived sources are left as straight
		// segments.
		if (plannedPath.SegmentPowerPercentOverrides.Count > 0
			|| plannedPath.SourceItem.IsRasterPowerLine
			|| plannedPath.SourceItem.IsRasterEngraveSource)
		{
			return false;
		}

		return fitSettings.Mode != GCodeArcFitMode.ExactGeometryOnly
			|| IsNativeCircularArcSource(plannedPath.SourceItem);
	}

	private static bool TryFindLongestGCodeArc(
		IReadOnlyList<Point> points,
		int startIndex,
		GCodeArcFitSettings fitSettings,
		out GCodeArcCandidate bestCandidate)
	{
		bestCandidate = default;
		// Minimum span in index steps: 2 for exact mode, 3 for trusted smooth sources, 4
		// otherwise, so 3, 4 or 5 points.
		int minimumPoints = fitSettings.Mode == GCodeArcFitMode.ExactGeometryOnly
			? 2
			: (fitSettings.TrustedSmoothSource ? 3 : 4);
		int firstEnd = startIndex + minimumPoints;
		if (firstEnd >= points.Count)
		{
			return false;
		}

		// The search window is limited to 1024 points from the start; for example, start 0 on a
		// 5000-point path ends at index 1023.
		int maximumEnd = Math.Min(points.Count - 1, startIndex + 1024 - 1);
		bool found = false;
		int rejectedAfterFound = 0;

		// Keep the longest fitted candidate; once one is found, stop after
		// eight consecutive misses.
		for (int endIndex = firstEnd; endIndex <= maximumEnd; endIndex++)
		{
			if (TryFitGCodeArcCandidate(points, startIndex, endIndex, fitSettings, out GCodeArcCandidate candidate))
			{
				bestCandidate = candidate;
				found = true;
				rejectedAfterFound = 0;
				continue;
			}

			// Misses before the first fit are not counted, so the whole window is scanned until
			// something fits.
			if (!found)
			{
				continue;
			}

			rejectedAfterFound++;
			if (rejectedAfterFound >= 8)
			{
				break;
			}
		}

		return found;
	}

	private static bool TryFitGCodeArcCandidate(
		IReadOnlyList<Point> points,
		int startIndex,
		int endIndex,
		GCodeArcFitSettings fitSettings,
		out GCodeArcCandidate candidate)
	{
		candidate = default;
		int minimumPoints = fitSettings.Mode == GCodeArcFitMode.ExactGeometryOnly
			? 2
			: (fitSettings.TrustedSmoothSource ? 3 : 4);
		if (endIndex - startIndex < minimumPoints)
		{
			return false;
		}

		Point start = points[startIndex];
		Point end = points[endIndex];
		double tolerance = fitSettings.ToleranceMm;
		// Near-coincident endpoints are rejected because TryDescribeGCodeArc reads coincident
		// endpoints as a full circle. Example: tolerance 0.02 mm gives a threshold of max(0.001,
		// 0.005) = 0.005 mm.
		if (ArePointsNear(start, end, Math.Max(0.001, tolerance * 0.25)))
		{
			return false;
		}

		if (!TryFitCircleLeastSquares(points, startIndex, endIndex, out Point center, out double radius))
		{
			return false;
		}

		// The configured minimum radius guards against tiny arcs; numerically
		// pathological radii are never allowed.
		if (!double.IsFinite(radius) || radius < fitSettings.MinimumRadiusMm || radius > 1000000.0)
		{
			return false;
		}

		double maximumRadialError = 0.0;
		double maximumChordSagitta = 0.0;
		double turnCross = 0.0;
		// Every sample, including both endpoints, must lie within the tolerance of the fitted
		// radius; the first failure ends the test.
		for (int index = startIndex; index <= endIndex; index++)
		{
			double radialError = Math.Abs((points[index] - center).Length - radius);
			maximumRadialError = Math.Max(maximumRadialError, radialError);
			if (maximumRadialError > tolerance)
			{
				return false;
			}

			if (index < endIndex)
			{
				Vector startRadial = points[index] - center;
				Vector endRadial = points[index + 1] - center;
				// The summed cross products of consecutive radii give the winding sign used below
				// to pick the arc direction.
				turnCross += startRadial.X * endRadial.Y - startRadial.Y * endRadial.X;
				double chordLength = (points[index + 1] - points[index]).Length;
				// A chord as long as the diameter cannot lie on the circle with a short arc, and
				// would leave nothing under the square root.
				if (chordLength >= radius * 2.0)
				{
					return false;
				}

				double halfChord = chordLength * 0.5;
				double remainder = Math.Max(0.0, radius * radius - halfChord * halfChord);
				// Sagitta is r − √(r² − (c/2)²). Example: r = 10 and a chord of 2 give 10 − √99 ≈
				// 0.050 mm.
				double sagitta = radius - Math.Sqrt(remainder);
				maximumChordSagitta = Math.Max(maximumChordSagitta, sagitta);
				// Only untrusted sources in advanced mode bound how far each straight chord bows
				// away from the arc.
				if (fitSettings.Mode == GCodeArcFitMode.AdvancedRecognition
					&& !fitSettings.TrustedSmoothSource
					&& maximumChordSagitta > tolerance)
				{
					return false;
				}
			}
		}

		// A center fitted to collinear samples is a numerical artifact, not an
		// arc.
		if (Math.Abs(turnCross) <= 0.000000001)
		{
			return false;
		}

		// Negative accumulated winding is treated as clockwise, matching the tangent directions
		// built in AreGCodeArcTangentsCompatible.
		bool clockwise = turnCross < 0.0;
		double startAngle = Math.Atan2(points[startIndex].Y - center.Y, points[startIndex].X - center.X);
		double sweepRadians = 0.0;
		for (int index = startIndex + 1; index <= endIndex; index++)
		{
			double currentAngle = Math.Atan2(points[index].Y - center.Y, points[index].X - center.X);
			double deltaRadians = clockwise
				? NormalizePositiveRadians(startAngle - currentAngle)
				: NormalizePositiveRadians(currentAngle - startAngle);
			// Each step must advance strictly between 0 and π in the chosen direction; a backward
			// or half-turn step ends the candidate.
			if (deltaRadians <= 0.0000001 || deltaRadians >= Math.PI)
			{
				return false;
			}

			sweepRadians += deltaRadians;
			// The running total is limited to π, so a fitted arc never exceeds a half circle.
			if (sweepRadians > Math.PI + 0.0001)
			{
				return false;
			}

			startAngle = currentAngle;
		}

		// The sweep must reach the resolved minimum, for example 5 degrees under automatic
		// recognition.
		if (sweepRadians < fitSettings.MinimumSweepRadians || sweepRadians > Math.PI + 0.0001)
		{
			return false;
		}

		// A true fitted arc also follows the incoming/outgoing source
		// tangents; reject the candidate when those directions diverge from the
		// tangent implied by the center-to-endpoint radii.
		if (fitSettings.Mode == GCodeArcFitMode.AdvancedRecognition
			&& !AreGCodeArcTangentsCompatible(points, startIndex, endIndex, center, clockwise, fitSettings.MaximumTangentErrorRadians))
		{
			return false;
		}

		candidate = new GCodeArcCandidate(startIndex, endIndex, center, radius, clockwise, sweepRadians);
		return true;
	}

	/// <summary>
	/// The arc tangent at a point is its radius turned 90 degrees, one way for clockwise and the
	/// other for counter-clockwise. Both endpoints must agree with the sampled path's direction
	/// within the limit.
	/// </summary>
	private static bool AreGCodeArcTangentsCompatible(
		IReadOnlyList<Point> points,
		int startIndex,
		int endIndex,
		Point center,
		bool clockwise,
		double maximumErrorRadians)
	{
		if (startIndex + 1 > endIndex
			|| endIndex - 1 < startIndex)
		{
			return false;
		}

		// The path counts as closed when its ends lie within 0.01 mm, so seam tangents wrap
		// around.
		bool closedPath = points.Count > 3 && ArePointsNear(points[0], points[^1], 0.01);
		Vector startTangent = GetGCodeSourceTangent(points, startIndex, closedPath);
		Vector endTangent = GetGCodeSourceTangent(points, endIndex, closedPath);
		Vector startRadial = points[startIndex] - center;
		Vector endRadial = points[endIndex] - center;
		Vector startArcTangent = clockwise
			? new Vector(startRadial.Y, -startRadial.X)
			: new Vector(-startRadial.Y, startRadial.X);
		Vector endArcTangent = clockwise
			? new Vector(endRadial.Y, -endRadial.X)
			: new Vector(-endRadial.Y, endRadial.X);

		return DirectionAngleRadians(startTangent, startArcTangent) <= maximumErrorRadians
			&& DirectionAngleRadians(endTangent, endArcTangent) <= maximumErrorRadians;
	}

	/// <summary>
	/// Interior points use the central difference of their neighbours; ends use a one-sided
	/// difference. A single point yields a zero vector, which DirectionAngleRadians scores as π.
	/// </summary>
	private static Vector GetGCodeSourceTangent(IReadOnlyList<Point> points, int index, bool isClosedPath)
	{
		// Closed paths repeat the first vertex at the end, so at the seam the
		// tangent is taken across the neighbours on either side of it.
		if (isClosedPath && points.Count > 3 && (index == 0 || index == points.Count - 1))
		{
			// The vector from the second-to-last point to the second point spans the seam,
			// skipping the repeated vertex.
			return points[1] - points[^2];
		}

		if (index > 0 && index + 1 < points.Count)
		{
			return points[index + 1] - points[index - 1];
		}

		if (index + 1 < points.Count)
		{
			return points[index + 1] - points[index];
		}
		return index > 0 ? points[index] - points[index - 1] : default;
	}

	private static double DirectionAngleRadians(Vector first, Vector second)
	{
		double firstLength = first.Length;
		double secondLength = second.Length;
		// A zero-length vector returns π, the largest angle, so it fails any smaller tangent
		// limit.
		if (firstLength <= 0.000000001 || secondLength <= 0.000000001)
		{
			return Math.PI;
		}

		double cosine = (first.X * second.X + first.Y * second.Y) / (firstLength * secondLength);
		// Clamping keeps rounding from pushing the cosine outside acos's domain.
		return Math.Acos(Math.Clamp(cosine, -1.0, 1.0));
	}

	/// <summary>
	/// Algebraic circle fit: it solves x² + y² = 2x·cx + 2y·cy + c for (cx, cy, c) by least squares
	/// over the span. The samples are centred on their mean first to improve the conditioning.
	/// </summary>
	private static bool TryFitCircleLeastSquares(
		IReadOnlyList<Point> points,
		int startIndex,
		int endIndex,
		out Point center,
		out double radius)
	{
		center = new Point();
		radius = 0.0;
		int count = endIndex - startIndex + 1;
		if (count < 3)
		{
			return false;
		}

		double meanX = 0.0;
		double meanY = 0.0;
		for (int index = startIndex; index <= endIndex; index++)
		{
			meanX += points[index].X;
			meanY += points[index].Y;
		}
		meanX /= count;
		meanY /= count;

		double xx = 0.0;
		double xy = 0.0;
		double x = 0.0;
		double yy = 0.0;
		double y = 0.0;
		double sampleCount = count;
		double xr = 0.0;
		double yr = 0.0;
		double rr = 0.0;
		for (int index = startIndex; index <= endIndex; index++)
		{
			double px = points[index].X - meanX;
			double py = points[index].Y - meanY;
			double twoX = 2.0 * px;
			double twoY = 2.0 * py;
			double squaredDistance = px * px + py * py;
			xx += twoX * twoX;
			xy += twoX * twoY;
			x += twoX;
			yy += twoY * twoY;
			y += twoY;
			xr += twoX * squaredDistance;
			yr += twoY * squaredDistance;
			rr += squaredDistance;
		}

		// These are the normal equations for the design row (2x, 2y, 1) and target x² + y². The
		// third unknown is discarded; the radius is taken as the mean distance to the fitted
		// centre instead.
		if (!TrySolveThreeByThree(
			new[,]
			{
				{ xx, xy, x, xr },
				{ xy, yy, y, yr },
				{ x, y, sampleCount, rr }
			},
			out double cx,
			out double cy,
			out _))
		{
			return false;
		}

		center = new Point(meanX + cx, meanY + cy);
		double radiusSum = 0.0;
		for (int index = startIndex; index <= endIndex; index++)
		{
			radiusSum += (points[index] - center).Length;
		}

		radius = radiusSum / count;
		// Fails on non-finite results or a zero radius, which callers treat as no arc.
		return double.IsFinite(center.X)
			&& double.IsFinite(center.Y)
			&& double.IsFinite(radius)
			&& radius > 0.0;
	}

	/// <summary>
	/// Gauss–Jordan elimination with partial pivoting on a 3×4 augmented matrix, modified in place.
	/// A pivot of at most 1e-12 reports a singular system.
	/// </summary>
	private static bool TrySolveThreeByThree(double[,] augmented, out double x, out double y, out double z)
	{
		x = 0.0;
		y = 0.0;
		z = 0.0;
		for (int pivot = 0; pivot < 3; pivot++)
		{
			int best = pivot;
			double bestMagnitude = Math.Abs(augmented[pivot, pivot]);
			for (int row = pivot + 1; row < 3; row++)
			{
				double magnitude = Math.Abs(augmented[row, pivot]);
				if (magnitude > bestMagnitude)
				{
					best = row;
					bestMagnitude = magnitude;
				}
			}

			if (bestMagnitude <= 1e-12)
			{
				return false;
			}

			if (best != pivot)
			{
				for (int column = pivot; column < 4; column++)
				{
					(augmented[pivot, column], augmented[best, column]) = (augmented[best, column], augmented[pivot, column]);
				}
			}

			double divisor = augmented[pivot, pivot];
			for (int column = pivot; column < 4; column++)
			{
				augmented[pivot, column] /= divisor;
			}

			// Eliminating above as well as below the pivot leaves the identity, so the solution
			// can be read from the last column.
			for (int row = 0; row < 3; row++)
			{
				if (row == pivot)
				{
					continue;
				}

				double factor = augmented[row, pivot];
				if (Math.Abs(factor) <= 1e-12)
				{
					continue;
				}

				for (int column = pivot; column < 4; column++)
				{
					augmented[row, column] -= factor * augmented[pivot, column];
				}
			}
		}

		x = augmented[0, 3];
		y = augmented[1, 3];
		z = augmented[2, 3];
		return double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z);
	}

	/// <summary>
	/// Maps any finite angle into [0, 2π); for example, −π/2 becomes 3π/2.
	/// </summary>
	private static double NormalizePositiveRadians(double angle)
	{
		const double fullTurn = 2.0 * Math.PI;
		angle %= fullTurn;
		if (angle < 0.0)
		{
			angle += fullTurn;
		}

		return angle;
	}

	/// <summary>
	/// Rebuilds an arc from G-code I/J offsets, which are relative to the start point. The radius
	/// is the mean of the start and end distances, which may differ by at most max(0.005, 0.1% of
	/// radius); for radius 10 that is 0.01 mm.
	/// </summary>
	private static bool TryDescribeGCodeArc(
		Point start,
		Point end,
		double iOffset,
		double jOffset,
		bool clockwise,
		out Point center,
		out double radius,
		out double sweepRadians)
	{
		center = new Point(start.X + iOffset, start.Y + jOffset);
		double startRadius = (start - center).Length;
		double endRadius = (end - center).Length;
		radius = (startRadius + endRadius) * 0.5;
		sweepRadians = 0.0;
		if (!double.IsFinite(radius) || radius <= 0.000001)
		{
			return false;
		}

		double radiusTolerance = Math.Max(0.005, radius * 0.001);
		if (Math.Abs(startRadius - endRadius) > radiusTolerance)
		{
			return false;
		}

		double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
		double endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
		sweepRadians = clockwise
			? NormalizePositiveRadians(startAngle - endAngle)
			: NormalizePositiveRadians(endAngle - startAngle);
		if (sweepRadians <= 0.0000001)
		{
			// Coincident start and end points describe a full circle rather
			// than a zero-length move.
			sweepRadians = 2.0 * Math.PI;
		}

		// Sweeps up to a full turn plus a small rounding margin are accepted.
		return sweepRadians > 0.0 && sweepRadians <= 2.0 * Math.PI + 0.0001;
	}

	/// <summary>
	/// Adds the endpoints plus each axis extreme (0, 90, 180, 270 degrees) that the sweep reaches.
	/// Example: a counter-clockwise quarter arc of radius 5 from angle 0 adds the points at 0 and
	/// 90 degrees but not those at 180 or 270.
	/// </summary>
	private static void AddGCodeArcToBounds(
		ref Rect bounds,
		Point start,
		Point end,
		Point center,
		double radius,
		bool clockwise,
		double sweepRadians)
	{
		AddPointToBounds(ref bounds, start);
		AddPointToBounds(ref bounds, end);

		double startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
		double[] cardinalAngles = { 0.0, Math.PI * 0.5, Math.PI, Math.PI * 1.5 };
		foreach (double cardinalAngle in cardinalAngles)
		{
			double delta = clockwise
				? NormalizePositiveRadians(startAngle - cardinalAngle)
				: NormalizePositiveRadians(cardinalAngle - startAngle);
			if (delta > sweepRadians + 0.000001)
			{
				continue;
			}

			Point cardinal = new(
				center.X + Math.Cos(cardinalAngle) * radius,
				center.Y + Math.Sin(cardinalAngle) * radius);
			AddPointToBounds(ref bounds, cardinal);
		}
	}
}
