/*
 * Modal language picker. On construction it caps its size to the screen work area and pre-checks
 * the radio button whose Tag matches the current localization code. If no Tag matches, it falls
 * back to Italian. Continue normalizes the checked radio's Tag, saves and applies it, and closes
 * the dialog with a true result.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Mitania.Localization;

namespace Mitania;

public partial class LanguageSelectionWindow : Window
{
    /// <summary>
    /// This is only updated by Continue. It keeps "it" if the dialog closes any other way.
    /// </summary>
    public string SelectedLanguageCode { get; private set; } = "it";

    public LanguageSelectionWindow()
    {
        InitializeComponent();
        FitToAvailableWorkArea();

        var suggested = LocalizationService.CurrentLanguageCode;
        // Tags are compared case-insensitively.
        var selected = new[] { ItalianRadio, EnglishRadio, GermanRadio, FrenchRadio, SpanishRadio }
            .FirstOrDefault(r => string.Equals(r.Tag?.ToString(), suggested, StringComparison.OrdinalIgnoreCase))
            ?? ItalianRadio;
        selected.IsChecked = true;
    }

    private void FitToAvailableWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        const double outerMargin = 24;

        // Math.Max keeps each limit at least 1 even on a tiny work area. For example, a 1920x1040
        // work area gives 1896x1016.
        double maxWidth = Math.Max(1, workArea.Width - outerMargin);
        double maxHeight = Math.Max(1, workArea.Height - outerMargin);

        MaxWidth = maxWidth;
        MaxHeight = maxHeight;
        // The minimums are lowered so they can never exceed the new maximums, which would defeat
        // the cap.
        MinWidth = Math.Min(MinWidth, maxWidth);
        MinHeight = Math.Min(MinHeight, maxHeight);

        Width = Math.Min(Width, maxWidth);
        Height = Math.Min(Height, maxHeight);
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = new[] { ItalianRadio, EnglishRadio, GermanRadio, FrenchRadio, SpanishRadio }
            .FirstOrDefault(r => r.IsChecked == true);
        // If no radio is checked, null reaches NormalizeLanguageCode.
        SelectedLanguageCode = LocalizationService.NormalizeLanguageCode(selected?.Tag?.ToString());
        LocalizationService.SaveAndApply(SelectedLanguageCode);
        DialogResult = true;
    }
}
