using System.Windows;

using System.Numerics;


namespace Mitania.ImageTracing
{
    /// <summary>
    /// Represents a single cubic Bezier segment in the Potrace curve path.
    /// Start is the start point on the ideal boundary.
    /// Control1 and Control2 are handles that shape the curve as it fits the conceptual boundary.
    /// End is the end point on the ideal boundary.
    /// </summary>
    public readonly record struct TraceBezierSegment(TracePoint Start, TracePoint Control1, TracePoint Control2, TracePoint End);

}
