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
        // True only when the wizard closed with its settings saved. It is the set-up wizard the
        // menu opens, here in the given mode; finishing it marks onboarding completed and saves
        // the configuration.
        private bool ShowFirstRunWizard(bool firstRunMode)
        {
            OpenInitialSetupWizard(firstRunMode);
            return _appConfig.IsOnboardingCompleted;
        }
    }
}
