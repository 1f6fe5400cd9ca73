using System.Configuration;

namespace Mitania.Properties;

/// <summary>
/// User settings of the generator dialogs, kept by the .NET settings store.
/// </summary>
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool CenterShapeOnLoad
    {
        get => (bool)this[nameof(CenterShapeOnLoad)];
        set => this[nameof(CenterShapeOnLoad)] = value;
    }
}
