using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mitania.Localization;

namespace Mitania
{
    public partial class MainWindow
    {
        // Read by OpenInitialSetupWizard_Click when it builds the wizard; the menu leaves it false.
        private bool _initialSetupWizardFirstRunMode;

        // True only when the wizard closed with its settings saved. It is the set-up wizard the
        // menu opens, here in the given mode; finishing it marks onboarding completed and saves
        // the configuration.
        private bool ShowFirstRunWizard(bool firstRunMode)
        {
            _initialSetupWizardFirstRunMode = firstRunMode;
            OpenInitialSetupWizard_Click(this, new RoutedEventArgs());
            _initialSetupWizardFirstRunMode = false;
            return _appConfig.IsOnboardingCompleted;
        }
    }
}
