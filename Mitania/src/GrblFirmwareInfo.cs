namespace Mitania;

/// <summary>
/// What the controller's banner and $I reply tell of its firmware.
/// </summary>
public sealed class GrblFirmwareInfo
{
    public string Summary { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string RawText { get; init; } = string.Empty;
    public bool LooksLikeGrblHal { get; init; }
    public bool LooksLikeEsp32 { get; init; }
}
