/*
 * Converts laser speeds between the internal mm/min value and the machine's chosen display unit,
 * and keeps speed combo boxes and text boxes in sync with that unit. Every conversion goes through
 * the normalized speed-unit mode read from the machine config. Combo boxes and text boxes use
 * their Tag to remember which unit they were last shown in. This lets a change of unit convert
 * what the user already typed instead of discarding it.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Mitania
{
    public partial class MainWindow
    {
        private bool IsCurrentMachineCo2 => LaserSpeedUnits.IsCo2(_appConfig.Machine.LaserType);

        private static bool IsCo2Laser(LaserJobOptions options) =>
            LaserSpeedUnits.IsCo2(options.LaserType);

        /// <summary>
        /// The mode is normalized on every read, so a missing or unknown config value still maps to
        /// a valid mode.
        /// </summary>
        private string CurrentSpeedUnitMode => LaserSpeedUnits.NormalizeSpeedUnitMode(_appConfig.Machine.SpeedUnitMode);

        private string CurrentSpeedUnitLabel => LaserSpeedUnits.GetDisplayLabel(CurrentSpeedUnitMode);

        private string FmtSpeedForCurrentUnit(double speedMmMin) =>
            Fmt(LaserSpeedUnits.ToDisplayUnit(speedMmMin, CurrentSpeedUnitMode));

        private string FormatSpeedForCurrentUnit(double speedMmMin) =>
            FmtSpeedForCurrentUnit(speedMmMin) + " " + CurrentSpeedUnitLabel;

        /// <summary>
        /// In mm/s mode the report shows the display value plus the F word in mm/min, because the
        /// G-code feedrate is always written in mm/min.
        /// </summary>
        private static string FormatSpeedForUnitWithFeed(double speedMmMin, string speedUnitMode)
        {
            string normalized = LaserSpeedUnits.NormalizeSpeedUnitMode(speedUnitMode);
            if (LaserSpeedUnits.IsMmSec(normalized))
            {
                string shown = Fmt(LaserSpeedUnits.ToDisplayUnit(speedMmMin, normalized));
                return $"{shown} {LaserSpeedUnits.GetDisplayLabel(normalized)} (F{Fmt(speedMmMin)} mm/min)";
            }

            return Fmt(speedMmMin) + " mm/min";
        }

        /// <summary>
        /// Appends an Italian note saying that real G0 speed on GRBL depends on the $110/$111
        /// limits, since rapid moves do not follow the requested feed.
        /// </summary>
        private static string FormatRapidG0SpeedForReport(double speedMmMin, string speedUnitMode) =>
            FormatSpeedForUnitWithFeed(speedMmMin, speedUnitMode) + " richiesto; su GRBL la velocita reale dei G0 dipende dai limiti $110/$111";

        private bool TryParseSpeedInCurrentUnit(string text, out double speedMmMin) =>
            LaserSpeedUnits.TryParseDisplaySpeed(text, CurrentSpeedUnitMode, out speedMmMin);

        private static string ReadLaserTypeComboBox(ComboBox comboBox)
        {
            object? selected = comboBox.SelectedItem;
            // A ComboBoxItem's Tag wins over its Content, so the items can show translated text
            // while the Tag holds the value to parse.
            string? raw = selected is ComboBoxItem item
                ? (item.Tag?.ToString() ?? item.Content?.ToString())
                : selected?.ToString();
            return LaserSpeedUnits.NormalizeLaserType(raw);
        }

        private static string ReadSpeedUnitComboBox(ComboBox comboBox)
        {
            object? selected = comboBox.SelectedItem;
            string? raw = selected is ComboBoxItem item
                ? (item.Tag?.ToString() ?? item.Content?.ToString())
                : selected?.ToString();
            if (!string.IsNullOrWhiteSpace(raw))
                return LaserSpeedUnits.NormalizeSpeedUnitMode(raw);

            // With no usable selection, this falls back to the mode that SelectSpeedUnitComboBox
            // stored in the Tag, so the last known mode survives an unmatched label.
            return LaserSpeedUnits.NormalizeSpeedUnitMode(comboBox.Tag as string);
        }

        private static void SelectLaserTypeComboBox(ComboBox comboBox, string laserType) =>
            SelectComboBoxText(comboBox, LaserSpeedUnits.NormalizeLaserType(laserType));

        private static void SelectSpeedUnitComboBox(ComboBox comboBox, string speedUnitMode)
        {
            string normalized = LaserSpeedUnits.NormalizeSpeedUnitMode(speedUnitMode);
            // The item is matched by its display label, and the normalized mode is kept in Tag for
            // ReadSpeedUnitComboBox to fall back on.
            SelectComboBoxText(comboBox, LaserSpeedUnits.GetDisplayLabel(normalized));
            comboBox.Tag = normalized;
        }

        private static bool IsSpeedUnitComboBoxSelectionMode(ComboBox comboBox, string speedUnitMode)
        {
            // With nothing selected, the method returns false rather than comparing a null value,
            // which would normalize to a default mode.
            if (comboBox.SelectedIndex < 0)
                return false;

            object? selected = comboBox.SelectedItem;
            string? raw = selected is ComboBoxItem item
                ? (item.Tag?.ToString() ?? item.Content?.ToString())
                : selected?.ToString();
            return LaserSpeedUnits.NormalizeSpeedUnitMode(raw) ==
                   LaserSpeedUnits.NormalizeSpeedUnitMode(speedUnitMode);
        }

        private static void ConvertSpeedTextBoxUnit(TextBox box, string fromUnitMode, string toUnitMode)
        {
            if (box == null || string.IsNullOrWhiteSpace(box.Text))
                return;

            // The text is read in the old unit, held in mm/min, and rewritten in the new unit;
            // text that cannot be parsed is left untouched.
            if (LaserSpeedUnits.TryParseDisplaySpeed(box.Text, fromUnitMode, out double speedMmMin))
                box.Text = Fmt(LaserSpeedUnits.ToDisplayUnit(speedMmMin, toUnitMode));
        }

        /// <summary>
        /// The box's Tag records the unit its text is written in. With no Tag, the default is
        /// shown; with a different unit, the text is converted; with the same unit but invalid
        /// text, the default is restored.
        /// </summary>
        private void ApplySpeedTextBoxCurrentUnit(TextBox box, double defaultSpeedMmMin)
        {
            if (box == null)
                return;

            string currentUnit = CurrentSpeedUnitMode;
            string? sourceUnit = box.Tag as string;
            if (string.IsNullOrWhiteSpace(sourceUnit))
            {
                box.Text = Fmt(LaserSpeedUnits.ToDisplayUnit(defaultSpeedMmMin, currentUnit));
            }
            else if (LaserSpeedUnits.NormalizeSpeedUnitMode(sourceUnit) != currentUnit)
            {
                ConvertSpeedTextBoxUnit(box, sourceUnit, currentUnit);
            }
            else if (!LaserSpeedUnits.TryParseDisplaySpeed(box.Text, currentUnit, out _))
            {
                box.Text = Fmt(LaserSpeedUnits.ToDisplayUnit(defaultSpeedMmMin, currentUnit));
            }

            // The Tag is updated last in every case, so the next call converts from the unit now
            // on screen.
            box.Tag = currentUnit;
        }

        private void ApplyMainSpeedDefaultsForCurrentUnit()
        {
            // The built-in defaults, 300 and 900, are given in mm/min and are converted to the
            // display unit only when a box has no Tag or holds invalid text.
            ApplySpeedTextBoxCurrentUnit(MainJobSpeedTextBox, 300.0);
            ApplySpeedTextBoxCurrentUnit(MainJobEngraveSpeedTextBox, 900.0);
            ApplySpeedTextBoxCurrentUnit(MainJobJogSpeedTextBox, _appConfig.Machine.DefaultTravelSpeedMmMin);
            // The label is checked for null because this may run before that part of the window
            // exists.
            if (MainJobJogSpeedLabelTextBlock != null)
                MainJobJogSpeedLabelTextBlock.Text = Loc.T("Velocità") + " (" + CurrentSpeedUnitLabel + ")";
        }

        private string BuildSpeedUnitExplanation()
        {
            // This only explains the display unit; the G-code feedrate stays in mm/min either way.
            if (LaserSpeedUnits.IsMmSec(CurrentSpeedUnitMode))
            {
                return Loc.T(
                    "I campi velocità del profilo sono mostrati in mm/s. Il G-code GRBL viene generato comunque con feedrate F in mm/min.");
            }

            return Loc.T("I campi velocità del profilo sono mostrati in mm/min, come richiesto dal feedrate F di GRBL.");
        }
    }
}
