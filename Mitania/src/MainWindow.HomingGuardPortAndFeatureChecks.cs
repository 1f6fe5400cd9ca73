/*
 * Gates user actions before they run. One method stops laser actions while the controller settings
 * dialog is open or automatic homing is running, and logs why. Two helpers fill and read a
 * serial-port selector whose item Tags hold the port name, with an empty Tag meaning automatic.
 * The feature checks test the license against FeatureGate and report refusals through
 * ShowFeatureUnavailableMessage. The async check reloads the local license when it is Missing or
 * TrialFirstRun, while the sync check uses the cached license as it is.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Mitania.Localization;
using Mitania.Licensing;
namespace Mitania;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when the caller must abort. The open settings dialog is checked before homing,
    /// so when both hold, only the dialog message is logged.
    /// </summary>
    private bool BlockLaserActionWhileAutomaticHoming(string operationName)
    {
        // A blank or whitespace name falls back to a localized default, so the log text always
        // names some operation.
        var action = string.IsNullOrWhiteSpace(operationName)
            ? Loc.K("Patch20260901.AutoHoming.DefaultOperation")
            : operationName;

        if (_controllerSettingsDialogOpen)
        {
            AppendMainLaserLog(Loc.F(
                "FinalDynamic.035",
                $"Attendi: configurazione del controller aperta prima di {action}."));
            UpdateStatus(Loc.K("Patch20260901.AutoHoming.ControllerSettingsStatus"));
            return true;
        }

        if (!_automaticHomingAttemptInProgress)
            return false;

        AppendMainLaserLog(Loc.F(
            "FinalDynamic.039",
            $"Attendi: homing automatico in corso prima di {action}."));
        UpdateStatus(Loc.K("Patch20260901.AutoHoming.InProgressStatus"));
        return true;
    }

    private static void PopulatePreferredPortComboBox(ComboBox combo, string preferredPort)
    {
        combo.Items.Clear();
        // The automatic entry has an empty Tag, which ReadPreferredPortName returns to mean no
        // preferred port.
        combo.Items.Add(new ComboBoxItem { Content = Loc.T(AutomaticPortChoiceLabel), Tag = string.Empty });

        var ports = GetSortedSerialPortNames();
        foreach (var port in ports)
            combo.Items.Add(new ComboBoxItem { Content = port, Tag = port });

        var normalized = string.IsNullOrWhiteSpace(preferredPort) ? string.Empty : preferredPort.Trim();
        // A saved port that is not currently listed is still appended with an unavailable suffix,
        // so the saved choice stays selected instead of switching to automatic. The comparison
        // ignores case, so "com3" matches "COM3".
        if (!string.IsNullOrWhiteSpace(normalized) &&
            !ports.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            combo.Items.Add(new ComboBoxItem
            {
                Content = Loc.F("UI.UnavailableSuffix", $"{normalized} (non disponibile)"),
                Tag = normalized
            });
        }

        // Index 0, the automatic entry, is the default. An empty normalized value also matches
        // that entry's empty Tag at i = 0.
        combo.SelectedIndex = 0;
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item &&
                string.Equals((item.Tag?.ToString() ?? string.Empty), normalized, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                break;
            }
        }
    }

    private static string ReadPreferredPortName(ComboBox combo)
    {
        // Gives an empty string when nothing is selected or the Tag is null, the same result as
        // the automatic choice.
        if (combo.SelectedItem is ComboBoxItem item)
            return (item.Tag?.ToString() ?? string.Empty).Trim();

        return string.Empty;
    }
    private async Task<bool> EnsureFeatureAvailableAsync(ProductFeature feature, string? actionName = null)
    {
        var license = _licenseManager.CurrentLicense;
        // Only these two statuses trigger a reload from disk. The reloaded license refreshes the
        // mode badge before the gate check.
        if (license.Status == LicenseStatus.Missing || license.Status == LicenseStatus.TrialFirstRun)
        {
            license = await _licenseManager.LoadLocalLicenseAsync();
            UpdateLicenseModeBadge(license);
        }

        if (FeatureGate.CanUseFeature(license, feature))
            return true;

        ShowFeatureUnavailableMessage(license, feature, actionName);
        return false;
    }

    private bool EnsureFeatureAvailable(ProductFeature feature, string? actionName = null)
    {
        var license = _licenseManager.CurrentLicense;
        if (FeatureGate.CanUseFeature(license, feature))
            return true;

        ShowFeatureUnavailableMessage(license, feature, actionName);
        return false;
    }

    private void ShowFeatureUnavailableMessage(LicenseInfo? license, ProductFeature feature, string? actionName)
    {
        // An explicit action name takes precedence over the feature's display name, and either one
        // goes through Loc.T.
        var localizedActionName = Loc.T(string.IsNullOrWhiteSpace(actionName)
            ? FeatureGate.GetFeatureDisplayName(feature)
            : actionName.Trim());
        // A globally disabled feature gets the unavailable message whatever the edition. Next, a
        // base-edition license asking for a Pro-enabled feature gets the upgrade message. Every
        // other case gets the generic edition message.
        if (!FeaturePolicyRuntime.IsGloballyEnabled(feature))
        {
            LocalizedMessageBox.Show(this,
                Loc.F("Edition.FeatureTemporarilyUnavailable", $"La funzione \"{localizedActionName}\" non è attualmente disponibile in Vectorforge."),
                "Vectorforge",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (FeatureGate.IsBaseEdition(license) && FeaturePolicyRuntime.IsEnabledForPro(feature))
        {
            LocalizedMessageBox.Show(this,
                Loc.F("Edition.ProFeatureUnavailable", $"La funzione \"{localizedActionName}\" è disponibile in Vectorforge Pro.\n\nVectorforge Base continua a includere gli strumenti principali CAD, CAM e il controllo laser."),
                "Vectorforge Pro",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        LocalizedMessageBox.Show(this,
            Loc.F("Edition.FeatureTemporarilyUnavailable", $"La funzione \"{localizedActionName}\" non è attualmente disponibile in questa edizione di Vectorforge."),
            "Vectorforge",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [Obsolete("Usa ProductFeature.")]
    private Task<bool> EnsureFeatureAvailableAsync(BetaFeature feature, string? actionName = null)
    {
        // The enum cast maps by numeric value, so each BetaFeature becomes the ProductFeature with
        // the same underlying number.
        return EnsureFeatureAvailableAsync((ProductFeature)feature, actionName);
    }

    [Obsolete("Usa ProductFeature.")]
    private bool EnsureFeatureAvailable(BetaFeature feature, string? actionName = null)
    {
        return EnsureFeatureAvailable((ProductFeature)feature, actionName);
    }
}
