namespace Mitania.Localization;

using System.Windows;

/// <summary>
/// Shows the WPF MessageBox with its text and caption translated from the Italian source into the
/// current language.
/// </summary>
internal static class LocalizedMessageBox
{
    internal static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) =>
        MessageBox.Show(
            LocalizationService.TranslateRuntimeText(messageBoxText),
            LocalizationService.TranslateRuntimeText(caption),
            button,
            icon);

    internal static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon) =>
        MessageBox.Show(
            owner,
            LocalizationService.TranslateRuntimeText(messageBoxText),
            LocalizationService.TranslateRuntimeText(caption),
            button,
            icon);

    internal static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) =>
        MessageBox.Show(
            owner,
            LocalizationService.TranslateRuntimeText(messageBoxText),
            LocalizationService.TranslateRuntimeText(caption),
            button,
            icon,
            defaultResult);
}
