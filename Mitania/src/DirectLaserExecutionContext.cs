/*
 * Init-only settings that the creator fills through an object initializer to hand the Direct Laser
 * window its starting connection, machine limits and defaults.
 */
namespace Mitania;

/// <summary>
/// Adapter per isolare la finestra Direct Laser dalla MainWindow.
/// </summary>
internal sealed class DirectLaserExecutionContext
{
    public GrblConnectionConfiguration InitialConnection { get; init; } = new();
    public string InitialPortName { get; init; } = string.Empty;
    public int InitialBaudRate { get; init; } = 115200;
    public string MachineProfileName { get; init; } = string.Empty;
    public double WorkAreaWidthMm { get; init; } = 400;
    public double WorkAreaHeightMm { get; init; } = 400;
    public int MaxSValue { get; init; } = 1000;
    public double DefaultTravelSpeedMmMin { get; init; } = 3000;
    /// <summary>
    /// Optional job runner. It stays null unless the creator supplies one, so code that calls it
    /// must check first.
    /// </summary>
    public Func<LaserJobRequest, Task>? ExecuteJobAsync { get; init; }
}
