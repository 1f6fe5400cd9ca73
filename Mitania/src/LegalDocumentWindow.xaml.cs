/*
 * Shows one legal document's title and text in a window. For the light theme it swaps in a light
 * palette by replacing named brush resources. Once loaded, it sizes itself to the screen work
 * area. It closes through its close button or the Escape key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Mitania
{
    public partial class LegalDocumentWindow : Window
    {
        internal LegalDocumentWindow(string title, string documentText, bool isLightTheme)
        {
            InitializeComponent();
            Title                      = title;
            DocumentTitleTextBlock.Text= title;
            DocumentTextBox.Text       = documentText ?? string.Empty;
            // The theme is applied after InitializeComponent so the window's resource dictionary
            // already exists. With the dark theme nothing is replaced and the XAML brushes stay as
            // they are.
            ApplyTheme(isLightTheme);
            Loaded += LegalDocumentWindow_Loaded;
        }

        private void LegalDocumentWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var wa        = SystemParameters.WorkArea;
            // Size is 90% of the work area, clamped between a minimum and a maximum. On a
            // 1920x1040 work area the width is min(900, max(520, 1728)) = 900 and the height is
            // 700. On an 800x600 work area they are 720 and 540.
            Width         = Math.Min(900, Math.Max(520, wa.Width  * 0.90));
            Height        = Math.Min(700, Math.Max(400, wa.Height * 0.90));
            MaxWidth      = Math.Max(520, wa.Width  * 0.96);
            MaxHeight     = Math.Max(400, wa.Height * 0.96);
        }

        private void ApplyTheme(bool isLightTheme)
        {
            if (!isLightTheme) return;
            SetBrush("LegalWindowBackgroundBrush", 244, 247, 250);
            SetBrush("LegalHeaderBackgroundBrush", 255, 255, 255);
            SetBrush("LegalPanelBackgroundBrush",  255, 255, 255);
            SetBrush("LegalInputBackgroundBrush",  249, 251, 253);
            SetBrush("LegalPrimaryTextBrush",       28,  38,  50);
            SetBrush("LegalMutedTextBrush",         83,  99, 117);
            SetBrush("LegalBorderBrush",           190, 202, 216);
            SetBrush("LegalAccentBrush",            42, 132, 192);
            SetBrush("LegalButtonBackgroundBrush", 226, 233, 241);
            SetBrush("LegalButtonHoverBrush",      211, 224, 237);
        }

        private void SetBrush(string key, byte r, byte g, byte b)
            => Resources[key] = new SolidColorBrush(Color.FromRgb(r, g, b));

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void LegalDocumentWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // Marking the key as handled before closing stops the Escape press from being
            // processed further by the focused control.
            e.Handled = true;
            Close();
        }
    }
}
