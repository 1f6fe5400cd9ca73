namespace Mitania.MachineSettings;

/// <summary>
/// One controller setting as the catalog describes it: range, resolution, editor and risk.
/// </summary>
internal sealed class GrblParameterDefinition
{
    public int Id { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public double Minimum { get; init; }
    public double Maximum { get; init; }
    public double Step { get; init; }
    public double NudgeStep { get; init; }
    public int Decimals { get; init; }
    public GrblParameterEditorKind EditorKind { get; init; }
    public GrblParameterRisk Risk { get; init; }
    public string BitMaskHelp { get; init; } = string.Empty;

    /// <summary>
    /// The setting as the firmware names it, e.g. "$110".
    /// </summary>
    public string Code => "$" + Id.ToString();

    /// <summary>
    /// Rounds to the nearest multiple of Step (half away from zero) and then to Decimals, so
    /// floating noise such as 0.30000000000000004 does not survive. The range is not enforced here.
    /// </summary>
    public double Quantize(double value)
    {
        var decimals = Math.Clamp(Decimals, 0, 15);
        if (!double.IsFinite(Step) || Step <= 0)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }

        var onGrid = Math.Round(value / Step, MidpointRounding.AwayFromZero) * Step;
        return Math.Round(onGrid, decimals, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Two values are the same setting when they differ by less than half a Step, i.e. they would
    /// quantize and display alike.
    /// </summary>
    public bool IsEquivalent(double first, double second)
        => Math.Abs(first - second) < Math.Max(Step, 0.000001) / 2d;
}
