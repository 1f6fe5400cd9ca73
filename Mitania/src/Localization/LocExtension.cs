using System.Windows;
using System.Windows.Markup;

namespace Mitania.Localization;

/// <summary>
/// XAML markup extension returning the translated string for a resource key:
/// {loc:Loc Key=Page.Title}. The key is also recorded on the target object.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public LocExtension()
    {
    }

    public LocExtension(string key) =>
        Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Only the first key recorded on a target is kept, so a later Loc use on another property
        // of the same element does not overwrite it.
        if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget { TargetObject: DependencyObject target } &&
            string.IsNullOrWhiteSpace(LocalizationMetadata.GetSourceKey(target)))
        {
            LocalizationMetadata.SetSourceKey(target, Key);
        }

        // The value is resolved once when the XAML loads, so changing the language afterwards does
        // not refresh it.
        return LocalizationService.Get(Key);
    }
}
