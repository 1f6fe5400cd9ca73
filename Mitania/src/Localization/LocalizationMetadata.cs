namespace Mitania.Localization;

using System.Windows;

/// <summary>
/// Stores a stable source/resource key on legacy WPF elements whose visible text is assigned
/// imperatively. The value is kept separate from tags.
/// </summary>
public static class LocalizationMetadata
{
    /// <summary>
    /// Defaults to an empty string, so a missing key reads as empty rather than null.
    /// </summary>
    public static readonly DependencyProperty SourceKeyProperty =
        DependencyProperty.RegisterAttached(
            "SourceKey",
            typeof(string),
            typeof(LocalizationMetadata),
            new FrameworkPropertyMetadata(string.Empty));

    public static void SetSourceKey(DependencyObject element, string value)
        => element.SetValue(SourceKeyProperty, value);

    /// <summary>
    /// The null coalescing covers an explicit null stored through SetSourceKey, so callers always
    /// get a string.
    /// </summary>
    public static string GetSourceKey(DependencyObject element)
        => (string)(element.GetValue(SourceKeyProperty) ?? string.Empty);
}
