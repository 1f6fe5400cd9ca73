
/*
 * Data carriers for the camera setup flow. CameraDeviceDescriptor describes one selectable capture
 * device and builds its label. CameraSetupContext passes a snapshot of machine settings into the
 * guided camera wizard through init-only properties, with defaults when a caller sets nothing.
 */
namespace Mitania;

internal sealed class CameraDeviceDescriptor
{
    public int Index { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Backend { get; init; } = "auto";
    /// <summary>
    /// The two special entries, matched without regard to case, show their name unchanged; the
    /// others get a 1-based prefix, so Index 0 with name "USB Cam" shows "1. USB Cam".
    /// </summary>
    public string DisplayName => string.Equals(Name, "Rilevamento automatico", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(Name, "Windows / telefono", StringComparison.OrdinalIgnoreCase)
        ? Name
        : $"{Index + 1}. {Name}";
    public override string ToString() => DisplayName;
}

/// <summary>Stato corrente della macchina iniettato nel wizard camera guidata.</summary>
internal sealed class CameraSetupContext
{
    public double WorkAreaWidthMm { get; init; }
    public double WorkAreaHeightMm { get; init; }
    public int MaxSValue { get; init; } = 1000;
    public double DefaultTravelSpeedMmMin { get; init; } = 3000;
    public string DefaultLaserMode { get; init; } = "M4";
    public string LaserType { get; init; } = "Diodo";
    public string SpeedUnitMode { get; init; } = "mm/min";
    public string MachineProfileName { get; init; } = string.Empty;
    public int OriginIndex { get; init; }
    public bool IsLightTheme { get; init; }
    /// <summary>Abilita il wizard a esportare immagini/dati.</summary>
    public bool CanExportExternalFiles { get; init; } = true;
    public DirectLaserExecutionContext LaserExecution { get; init; } = new();
}
