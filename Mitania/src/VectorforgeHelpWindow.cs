using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mitania.Licensing;

namespace Mitania;

/// <summary>
/// The full guide: the Markdown manual installed beside the program (Guida.md), without the
/// sections of features the licence does not include, opened at the first match of the query.
/// </summary>
internal sealed class VectorforgeHelpWindow : Window
{
    private const string ManualFileName = "Guida.md";

    private readonly Func<ProductFeature, bool> _isFeatureAvailable;
    private readonly string? _query;
    private readonly TextBox _text;

    public VectorforgeHelpWindow(string? query, bool lightTheme, Func<ProductFeature, bool> isFeatureAvailable)
    {
        _isFeatureAvailable = isFeatureAvailable ?? throw new ArgumentNullException(nameof(isFeatureAvailable));
        _query = query;

        Title = Loc.T("Guida Vectorforge");
        Width = 900;
        Height = 720;
        MinWidth = 520;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = lightTheme ? Brushes.White : new SolidColorBrush(Color.FromRgb(24, 27, 32));

        _text = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16),
            FontSize = 13,
            Background = Background,
            Foreground = lightTheme ? Brushes.Black : Brushes.White
        };
        Content = _text;
        Loaded += (_, _) => RefreshFeatureAvailability();
    }

    /// <summary>
    /// Reloads the manual for the features available now and goes back to the query's match.
    /// </summary>
    public void RefreshFeatureAvailability()
    {
        var text = LoadManualTextForFeatures(_isFeatureAvailable);
        _text.Text = text.Length > 0 ? text : Loc.F("La guida non è installata: manca il file {0} nella cartella del programma.", ManualFileName);

        var index = string.IsNullOrWhiteSpace(_query) ? -1 : _text.Text.IndexOf(_query.Trim(), StringComparison.CurrentCultureIgnoreCase);
        if (index < 0)
            return;

        _text.Focus();
        _text.Select(index, _query!.Trim().Length);
        _text.ScrollToLine(_text.GetLineIndexFromCharacterIndex(index));
    }

    /// <summary>
    /// The manual text without each "##"-"####" section whose title names a feature that is not
    /// available (by its display name); an empty string when the manual is not installed.
    /// </summary>
    public static string LoadManualTextForFeatures(Func<ProductFeature, bool> isFeatureAvailable)
    {
        var path = Path.Combine(AppContext.BaseDirectory, ManualFileName);
        if (!File.Exists(path))
            return string.Empty;

        var hiddenNames = Enum.GetValues<ProductFeature>()
            .Where(feature => !isFeatureAvailable(feature))
            .Select(FeatureGate.GetFeatureDisplayName)
            .ToList();
        var heading = new Regex(@"^(#{2,4})\s+(.+?)\s*$");
        var kept = new List<string>();
        // While a section is skipped, its subsections go with it until a heading of the same or
        // higher rank.
        var skipLevel = 0;
        foreach (var line in File.ReadAllText(path).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var match = heading.Match(line);
            if (match.Success)
            {
                var level = match.Groups[1].Value.Length;
                if (skipLevel > 0 && level <= skipLevel)
                    skipLevel = 0;
                if (skipLevel == 0 && hiddenNames.Any(name => match.Groups[2].Value.Contains(name, StringComparison.OrdinalIgnoreCase)))
                    skipLevel = level;
            }

            if (skipLevel == 0)
                kept.Add(line);
        }

        return string.Join("\n", kept);
    }
}
