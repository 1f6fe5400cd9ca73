/*
 * Holds the outcome of one machine connection diagnostic in init-only properties, fixed once the
 * object initializer completes. Text properties default to empty instead of null. Sample counts
 * keep successful and requested totals separately, so a result such as 8 of 10 can be reported.
 */
using System;

namespace Mitania
{
    internal sealed class MachineConnectionDiagnosticResult
    {
        public bool Success { get; init; }
        public string ConnectionDisplayName { get; init; } = string.Empty;
        public string ControllerIdentity { get; init; } = string.Empty;
        public int SuccessfulStatusSamples { get; init; }
        public int RequestedStatusSamples { get; init; }
        public double AverageResponseMilliseconds { get; init; }
        public double MaximumResponseMilliseconds { get; init; }
        public string LastStatus { get; init; } = string.Empty;
        public string StabilityLabel { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public string RawResponse { get; init; } = string.Empty;
        public TimeSpan Duration { get; init; }
    }
}
