/*
 * Holds an auto-homing attempt's outcome: whether it ran, succeeded, its message, and controller
 * reply.
 */
namespace Mitania
{
    public sealed class GrblAutoHomingResult
    {
        public bool Success { get; init; }
        public bool Performed { get; init; }
        public string Message { get; init; } = string.Empty;
        public string ControllerResponse { get; init; } = string.Empty;
    }
}
