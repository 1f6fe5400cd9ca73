/*
 * Holds the help text sections for one setting as init-only strings that default to empty, never
 * null.
 */
namespace Mitania.MachineSettings;

internal sealed class GrblParameterHelpContent
{
    public string Purpose { get; init; } = string.Empty;
    public string HigherOrEnabledEffect { get; init; } = string.Empty;
    public string LowerOrDisabledEffect { get; init; } = string.Empty;
    public string Risks { get; init; } = string.Empty;
    public string SafeProcedure { get; init; } = string.Empty;
    public string TechnicalNotes { get; init; } = string.Empty;
}
