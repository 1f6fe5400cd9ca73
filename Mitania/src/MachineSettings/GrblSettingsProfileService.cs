using System.Text.Json;

namespace Mitania.MachineSettings;

internal enum GrblParameterEditorKind
{
    Numeric,
    Toggle,
    BitMask,
    Integer,
    Continuous
}

/// <summary>
/// Levels rise from Normal through Caution to Critical.
/// </summary>
internal enum GrblParameterRisk
{
    Normal,
    Caution,
    Critical
}
