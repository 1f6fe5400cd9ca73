namespace Mitania.MachineSettings;

/// <summary>
/// Raised after changed settings were written to the controller and read back.
/// </summary>
internal sealed class GrblSettingsAppliedEventArgs : EventArgs
{
    public IReadOnlyList<int> ChangedParameterIds { get; init; } = [];

    /// <summary>
    /// The settings as read back from the controller after the write.
    /// </summary>
    public GrblSettingsSnapshot Snapshot { get; init; } = new();
}

/// <summary>
/// Controller settings by id, as GrblSettingsParser.ParseSettings reads them from a $$ listing.
/// </summary>
internal sealed class GrblSettingsSnapshot
{
    public IReadOnlyDictionary<int, double> Parameters { get; init; } = new Dictionary<int, double>();
}
