/*
 * Keeps the main window inside the work area of its current monitor, switches a compact interface
 * on or off from a resolution profile, and moves the guided assembly-check state into and out of
 * project data. Initialization hooks window and display events: at source initialization the
 * automatic profile is applied before the first sizing pass, after the first render a delayed
 * timer may ask the user once about small-screen mode, and display changes reapply the profile and
 * queue a resize. A pending flag and an in-progress flag stop resize requests from stacking up or
 * re-entering when the sizing code sets Width, Left or Top itself. The assembly methods keep only
 * pairs whose item ids still exist in the workspace. The assembly dialog keeps its controls and
 * handlers in a shared state object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Mitania
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Subscribes all adaptive-sizing handlers. Calling it a second time has no effect.
        /// </summary>
        private void InitializeAdaptiveMainWindowSizing()
        {
            // A second subscription would run every handler twice and would register a second
            // static display-settings handler.
            if (_adaptiveMainWindowSizingInitialized)
            {
                return;
            }

            _adaptiveMainWindowSizingInitialized = true;

            // SourceInitialized arriva prima della prima misurazione della finestra.
            SourceInitialized += (_, _) =>
            {
                // The profile step runs first because the sizing step reads CompactInterfaceMode
                // to choose the minimum window size.
                ApplyAutomaticScreenModeAtStartup();
                ApplyAdaptiveMainWindowSizingPreference();
            };
            ContentRendered += (_, _) =>
            {
                // Runs after the first render, so the window is visible when the small-screen
                // question can appear.
                ScheduleSmallScreenModeSuggestion();
            };
            // Moving to another monitor or changing window state can change the relevant work
            // area. Each event only queues a pass, so a drag that raises many LocationChanged
            // events leads to few sizing passes.
            LocationChanged += (_, _) => QueueAdaptiveMainWindowSizingUpdate();
            StateChanged += (_, _) => QueueAdaptiveMainWindowSizingUpdate();
            Closed += MainWindow_AdaptiveSizingClosed;

            // SystemEvents is static and keeps a reference to this handler. The Closed handler
            // removes it again.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChangedForAdaptiveMainWindow;
        }

        /// <summary>
        /// Stops a pending suggestion timer so it cannot fire after close, and removes the static
        /// display subscription.
        /// </summary>
        private void MainWindow_AdaptiveSizingClosed(object? sender, EventArgs e)
        {
            _smallScreenModeSuggestionTimer?.Stop();
            _smallScreenModeSuggestionTimer = null;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChangedForAdaptiveMainWindow;
        }

        private void ApplyAutomaticScreenModeAtStartup()
        {
            try
            {
                // The monitor is found through the native handle. Without a handle the method does
                // nothing and leaves the stored preferences as they are.
                if (new System.Windows.Interop.WindowInteropHelper(this).Handle == IntPtr.Zero)
                {
                    return;
                }

                var appConfigChanged = false;

                // The manual profile never changes the compact flag here. Auto and preset profiles
                // decide it from the current monitor or from the preset size.
                var profile = NormalizeInterfaceResolutionProfile(_uiPreferences.InterfaceResolutionProfile);
                if (!string.Equals(profile, InterfaceResolutionProfileManual, StringComparison.Ordinal))
                {
                    var shouldUseCompactInterface = ShouldUseCompactInterfaceForResolutionProfile(profile);
                    // Both the live preferences and the persisted config copy are updated, then
                    // the scene is refreshed before the configuration is captured.
                    if (_uiPreferences.CompactInterfaceMode != shouldUseCompactInterface)
                    {
                        _uiPreferences.CompactInterfaceMode = shouldUseCompactInterface;
                        _appConfig.Preferences.CompactInterfaceMode = shouldUseCompactInterface;
                        ApplyUiPreferencesToScene();
                        CaptureCurrentConfigurationIntoAppConfig();
                        appConfigChanged = true;
                    }
                }

                // On a screen that is not limited, the "suggestion handled" mark is cleared.
                // Later, on a small screen, the question is asked again.
                var isLimitedWorkspace = HasLimitedWorkspace(GetCurrentMonitorWorkAreaInDips());
                if (!isLimitedWorkspace && _appConfig.Preferences.SmallScreenModeSuggestionHandled)
                {
                    _appConfig.Preferences.SmallScreenModeSuggestionHandled = false;
                    appConfigChanged = true;
                }

                // Writes to disk only when something changed, and at most once for both kinds of
                // change.
                if (appConfigChanged)
                {
                    SaveAppConfigurationToDisk();
                }
            }
            catch
            {
                // Il rilevamento automatico non deve impedire l'avvio dell'applicazione.
            }
        }

        /// <summary>
        /// Either dimension is enough: a wide but short work area counts as limited. Both
        /// comparisons are inclusive, so a size equal to the threshold is limited.
        /// </summary>
        private static bool HasLimitedWorkspace(Rect workArea)
        {
            return workArea.Width <= SmallScreenSuggestionMaximumWidth
                || workArea.Height <= SmallScreenSuggestionMaximumHeight;
        }

        /// <summary>
        /// Trims and lower-cases the text, then returns the manual or auto constant or a matching
        /// preset id. Null, empty or unknown text falls back to the auto profile, so callers never
        /// get an unrecognized value.
        /// </summary>
        private static string NormalizeInterfaceResolutionProfile(string? profile)
        {
            var normalized = (profile ?? string.Empty).Trim().ToLowerInvariant();
            if (string.Equals(normalized, InterfaceResolutionProfileManual, StringComparison.Ordinal)
                || string.Equals(normalized, InterfaceResolutionProfileAuto, StringComparison.Ordinal))
            {
                return normalized;
            }

            // Preset ids are compared ordinally against the lower-cased input.
            foreach (var preset in InterfaceResolutionPresets)
            {
                if (string.Equals(normalized, preset.Id, StringComparison.Ordinal))
                {
                    return preset.Id;
                }
            }

            return InterfaceResolutionProfileAuto;
        }

        /// <summary>
        /// Exact ordinal lookup with no trimming or case folding, so callers pass a normalized
        /// profile. On a miss, preset is set to its default and false is returned.
        /// </summary>
        private static bool TryGetInterfaceResolutionPreset(string? profile, out InterfaceResolutionPreset preset)
        {
            foreach (var candidate in InterfaceResolutionPresets)
            {
                if (string.Equals(candidate.Id, profile, StringComparison.Ordinal))
                {
                    preset = candidate;
                    return true;
                }
            }

            preset = default;
            return false;
        }

        /// <summary>
        /// Auto measures the monitor currently showing the window. A preset is judged by its own
        /// width and height as if that were the work area. Manual returns the current flag, so
        /// manual mode never changes it.
        /// </summary>
        private bool ShouldUseCompactInterfaceForResolutionProfile(string? profile)
        {
            profile = NormalizeInterfaceResolutionProfile(profile);
            if (string.Equals(profile, InterfaceResolutionProfileAuto, StringComparison.Ordinal))
            {
                return HasLimitedWorkspace(GetCurrentMonitorWorkAreaInDips());
            }

            if (TryGetInterfaceResolutionPreset(profile, out var preset))
            {
                return HasLimitedWorkspace(new Rect(0, 0, preset.Width, preset.Height));
            }

            return _uiPreferences.CompactInterfaceMode;
        }

        /// <summary>
        /// Builds a status sentence with the detected work area in DIPs, rounded to whole units,
        /// and the suggested mode. If detection throws, it returns a hint to pick a preset by hand.
        /// </summary>
        private string BuildCurrentWindowsResolutionText()
        {
            try
            {
                var workArea = GetCurrentMonitorWorkAreaInDips();
                var suggested = HasLimitedWorkspace(workArea) ? "compatta consigliata" : "normale consigliata";
                return string.Format(CultureInfo.CurrentCulture, "Rilevata da Windows: area utile {0:0} x {1:0} - {2}.", workArea.Width, workArea.Height, suggested);
            }
            catch
            {
                return "Rilevazione Windows non disponibile: usa un preset manuale.";
            }
        }

        private string GetInterfaceResolutionProfileDescription(string? profile)
        {
            profile = NormalizeInterfaceResolutionProfile(profile);
            if (string.Equals(profile, InterfaceResolutionProfileAuto, StringComparison.Ordinal))
            {
                return "Auto Windows";
            }

            if (string.Equals(profile, InterfaceResolutionProfileManual, StringComparison.Ordinal))
            {
                return "Manuale";
            }

            return TryGetInterfaceResolutionPreset(profile, out var preset) ? preset.Label : "Auto Windows";
        }

        /// <summary>
        /// Runs at most once per window lifetime, because the scheduled flag is never reset here.
        /// It is also skipped once the user has answered before.
        /// </summary>
        private void ScheduleSmallScreenModeSuggestion()
        {
            if (_smallScreenModeSuggestionScheduled || _appConfig.Preferences.SmallScreenModeSuggestionHandled)
            {
                return;
            }

            _smallScreenModeSuggestionScheduled = true;
            // ApplicationIdle priority together with the 2.5 second interval delays the question
            // until startup work has settled.
            _smallScreenModeSuggestionTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(2500),
            };
            _smallScreenModeSuggestionTimer.Tick += SmallScreenModeSuggestionTimer_Tick;
            _smallScreenModeSuggestionTimer.Start();
        }

        /// <summary>
        /// One-shot timer: it is stopped and dropped on the first tick, so the question cannot
        /// repeat.
        /// </summary>
        private void SmallScreenModeSuggestionTimer_Tick(object? sender, EventArgs e)
        {
            _smallScreenModeSuggestionTimer?.Stop();
            _smallScreenModeSuggestionTimer = null;

            // The window may have been closed or hidden, or the dispatcher may be shutting down,
            // during the wait. A dialog then would have no usable owner.
            if (!IsLoaded || !IsVisible || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            TrySuggestSmallScreenMode();
        }

        private void TrySuggestSmallScreenMode()
        {
            try
            {
                if (_appConfig.Preferences.SmallScreenModeSuggestionHandled)
                {
                    return;
                }

                // If compact mode is already on, the question is pointless. The suggestion is
                // marked handled and saved without asking.
                if (_uiPreferences.CompactInterfaceMode)
                {
                    _appConfig.Preferences.SmallScreenModeSuggestionHandled = true;
                    SaveAppConfigurationToDisk();
                    return;
                }

                // Without a native handle the monitor cannot be found. Returning without marking
                // the suggestion handled lets a later run ask again.
                if (new System.Windows.Interop.WindowInteropHelper(this).Handle == IntPtr.Zero)
                {
                    return;
                }

                var workArea = GetCurrentMonitorWorkAreaInDips();
                if (!HasLimitedWorkspace(workArea))
                {
                    return;
                }

                var result = Mitania.Localization.LocalizedMessageBox.Show(
                    this,
                    Loc.F("Dynamic.121", $"Vectorforge ha rilevato uno spazio utile ridotto ({string.Format(CultureInfo.CurrentCulture, "{0:0} × {1:0}", workArea.Width, workArea.Height)}).\n\n") +
                    "Vuoi attivare la modalità schermo piccolo?\n\nPannelli e barre verranno organizzati per lasciare più spazio al progetto. La scelta viene ricordata e potrai cambiarla in qualsiasi momento dalle Impostazioni.",
                    "Modalità schermo piccolo",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No);

                // The answer is remembered whether it was Yes or No, so the user is asked only
                // once.
                _appConfig.Preferences.SmallScreenModeSuggestionHandled = true;

                if (result == MessageBoxResult.Yes)
                {
                    _uiPreferences.CompactInterfaceMode = true;
                    _appConfig.Preferences.CompactInterfaceMode = true;
                    ApplyUiPreferencesToScene();
                    CaptureCurrentConfigurationIntoAppConfig();
                    _appConfig.Preferences.SmallScreenModeSuggestionHandled = true;
                    UpdateStatus("Modalità schermo piccolo attivata.");
                }

                // Saves in both cases, so the handled mark persists even when the user refused.
                SaveAppConfigurationToDisk();
            }
            catch
            {
                // Il suggerimento automatico non deve mai bloccare l'avvio del programma.
            }
        }

        /// <summary>
        /// DisplaySettingsChanged comes from the static SystemEvents source. The work is posted to
        /// this window's dispatcher so that UI properties are changed on the window's own thread.
        /// </summary>
        private void SystemEvents_DisplaySettingsChangedForAdaptiveMainWindow(object? sender, EventArgs e)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            // Attende che Windows termini il cambio risoluzione prima di ricalcolare area e profilo.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                // The profile is reapplied first, so the queued sizing pass sees the new compact
                // flag and picks the matching minimums.
                ApplyAutomaticInterfaceResolutionProfileAfterDisplayChange();
                QueueAdaptiveMainWindowSizingUpdate();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Only the auto profile follows display changes. Preset and manual profiles keep their
        /// compact flag when the resolution changes.
        /// </summary>
        private void ApplyAutomaticInterfaceResolutionProfileAfterDisplayChange()
        {
            try
            {
                var profile = NormalizeInterfaceResolutionProfile(_uiPreferences.InterfaceResolutionProfile);
                if (!string.Equals(profile, InterfaceResolutionProfileAuto, StringComparison.Ordinal))
                {
                    return;
                }

                var shouldUseCompactInterface = ShouldUseCompactInterfaceForResolutionProfile(profile);
                // When the mode already matches, the method returns without saving or posting a
                // status message.
                if (_uiPreferences.CompactInterfaceMode == shouldUseCompactInterface)
                {
                    return;
                }

                _uiPreferences.CompactInterfaceMode = shouldUseCompactInterface;
                _appConfig.Preferences.CompactInterfaceMode = shouldUseCompactInterface;
                CaptureCurrentConfigurationIntoAppConfig();
                ApplyUiPreferencesToScene();
                SaveAppConfigurationToDisk();
                UpdateStatus(shouldUseCompactInterface
                    ? "Risoluzione Windows rilevata: modalità compatta attivata."
                    : "Risoluzione Windows rilevata: modalità normale attivata.");
            }
            catch
            {
                // Il ridimensionamento automatico dell'interfaccia non deve bloccare Vectorforge.
            }
        }

        /// <summary>
        /// Coalesces requests: until the queued pass runs, further calls return at once. Calls made
        /// while a pass is running are also dropped, because the window's own Width, Left and Top
        /// assignments raise the same events.
        /// </summary>
        private void QueueAdaptiveMainWindowSizingUpdate()
        {
            if (_adaptiveMainWindowSizingPending
                || _isApplyingAdaptiveMainWindowSizing
                || Dispatcher.HasShutdownStarted
                || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            _adaptiveMainWindowSizingPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The pending flag is cleared before applying, so a change that arrives after this
                // pass can queue a new one.
                _adaptiveMainWindowSizingPending = false;
                ApplyAdaptiveMainWindowSizingPreference();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Sets the minimum size for the current mode, capped by the work area. In normal state it
        /// also clamps the size and moves the window fully inside the area. The in-progress flag
        /// blocks re-entry.
        /// </summary>
        private void ApplyAdaptiveMainWindowSizingPreference()
        {
            if (_isApplyingAdaptiveMainWindowSizing)
            {
                return;
            }

            _isApplyingAdaptiveMainWindowSizing = true;
            try
            {
                var requestedMinWidth = _uiPreferences.CompactInterfaceMode
                    ? CompactMainWindowMinimumWidth
                    : StandardMainWindowMinimumWidth;
                var requestedMinHeight = _uiPreferences.CompactInterfaceMode
                    ? CompactMainWindowMinimumHeight
                    : StandardMainWindowMinimumHeight;

                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                var monitorHandle = helper.Handle;
                // Before the handle exists, the primary work area is used, and only the minimums
                // are set below.
                var workArea = monitorHandle == IntPtr.Zero
                    ? SystemParameters.WorkArea
                    : GetCurrentMonitorWorkAreaInDips();

                // 16 DIPs are kept free, matching the 8-DIP margin on each side used for
                // placement. Math.Max keeps the usable size positive on a tiny or empty area.
                var usableWidth = Math.Max(1, workArea.Width - 16);
                var usableHeight = Math.Max(1, workArea.Height - 16);
                // A minimum never exceeds the usable area. Example: a requested minimum width of
                // 1200 on a 1024-wide work area leaves 1008 usable, so MinWidth becomes 1008.
                var effectiveMinWidth = Math.Min(requestedMinWidth, usableWidth);
                var effectiveMinHeight = Math.Min(requestedMinHeight, usableHeight);

                MinWidth = effectiveMinWidth;
                MinHeight = effectiveMinHeight;

                // Dimensione e posizione si correggono solo quando la finestra non è massimizzata/minimizzata.
                if (monitorHandle == IntPtr.Zero || WindowState != WindowState.Normal)
                {
                    return;
                }

                // Width is NaN when the window sizes itself, so the rendered size is used instead,
                // then the minimum.
                var currentWidth = GetFiniteWindowDimension(Width, ActualWidth, MinWidth);
                var currentHeight = GetFiniteWindowDimension(Height, ActualHeight, MinHeight);
                var targetWidth = Math.Clamp(currentWidth, MinWidth, usableWidth);
                var targetHeight = Math.Clamp(currentHeight, MinHeight, usableHeight);

                Width = targetWidth;
                Height = targetHeight;

                const double margin = 8;
                var minLeft = workArea.Left + margin;
                var minTop = workArea.Top + margin;
                // Math.Max keeps maxLeft at or above minLeft so the clamp stays valid. Example:
                // work area 0 to 1920 with a target width of 1000 gives minLeft 8 and maxLeft 912,
                // so a window at Left 1500 moves to 912.
                var maxLeft = Math.Max(minLeft, workArea.Right - margin - targetWidth);
                var maxTop = Math.Max(minTop, workArea.Bottom - margin - targetHeight);
                // Left and Top are NaN until the window has been positioned. Such a window is
                // placed at the top-left margin.
                var currentLeft = double.IsFinite(Left) ? Left : minLeft;
                var currentTop = double.IsFinite(Top) ? Top : minTop;
                Left = Math.Clamp(currentLeft, minLeft, maxLeft);
                Top = Math.Clamp(currentTop, minTop, maxTop);
            }
            finally
            {
                // Resets the flag even if a property setter throws. Otherwise every later sizing
                // request would be blocked.
                _isApplyingAdaptiveMainWindowSizing = false;
            }
        }

        /// <summary>
        /// Returns the first finite, positive value among the configured and actual sizes,
        /// otherwise the fallback. Example: Width NaN and ActualWidth 0 give the fallback.
        /// </summary>
        private static double GetFiniteWindowDimension(double configured, double actual, double fallback)
        {
            if (double.IsFinite(configured) && configured > 0)
            {
                return configured;
            }

            return double.IsFinite(actual) && actual > 0 ? actual : fallback;
        }

        /// <summary>
        /// Makes a save snapshot of the assembly guide. Only ids of current workspace items are
        /// collected. A base item id not found among them is saved as null.
        /// </summary>
        private AssemblyGuideProjectData CreateAssemblyGuideProjectData()
        {
            var existingItemIds = _workspaceItems
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .Select(item => item.Id)
                .ToHashSet(StringComparer.Ordinal);
            var baseItemId = !string.IsNullOrWhiteSpace(_assemblyGuideState.BaseItemId)
                && existingItemIds.Contains(_assemblyGuideState.BaseItemId)
                    ? _assemblyGuideState.BaseItemId
                    : null;

            // Thickness is floored at 0.1 mm, tolerance at 0, and each mount angle is clamped to
            // -180..180.
            return new AssemblyGuideProjectData
            {
                BaseItemId = baseItemId,
                MaterialThicknessMm = Math.Max(0.1, _assemblyGuideState.MaterialThicknessMm),
                DetectionToleranceMm = Math.Max(0, _assemblyGuideState.DetectionToleranceMm),
                Pairs = _assemblyGuideState.Pairs
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.PairKey))
                    .Where(pair => (string.IsNullOrWhiteSpace(pair.FirstItemId) || existingItemIds.Contains(pair.FirstItemId))
                        && (string.IsNullOrWhiteSpace(pair.SecondItemId) || existingItemIds.Contains(pair.SecondItemId)))
                    .Select(pair => new AssemblyGuidePairData
                    {
                        PairKey = pair.PairKey,
                        FirstItemId = pair.FirstItemId,
                        SecondItemId = pair.SecondItemId,
                        Confirmed = pair.Confirmed,
                        Excluded = pair.Excluded,
                        MountAngleDegrees = Math.Clamp(pair.MountAngleDegrees, -180, 180),
                        FlipSecondPanel = pair.FlipSecondPanel,
                        FirstEdgeIsManual = pair.FirstEdgeIsManual,
                        FirstStartX = pair.FirstStartLocal.X,
                        FirstStartY = pair.FirstStartLocal.Y,
                        FirstEndX = pair.FirstEndLocal.X,
                        FirstEndY = pair.FirstEndLocal.Y,
                        SecondEdgeIsManual = pair.SecondEdgeIsManual,
                        SecondStartX = pair.SecondStartLocal.X,
                        SecondStartY = pair.SecondStartLocal.Y,
                        SecondEndX = pair.SecondEndLocal.X,
                        SecondEndY = pair.SecondEndLocal.Y
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Rebuilds the guide state from saved data. Item ids are checked against _workspaceItems
        /// at call time, so items must be loaded first or every referencing pair is dropped. Null
        /// data gives an empty state.
        /// </summary>
        private void RestoreAssemblyGuideProjectData(AssemblyGuideProjectData? data)
        {
            if (data == null)
            {
                _assemblyGuideState = new AssemblyGuideState();
                return;
            }

            var existingItemIds = _workspaceItems
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .Select(item => item.Id)
                .ToHashSet(StringComparer.Ordinal);
            // Non-positive thickness falls back to 4.0 mm. Pairs are filtered like when saving,
            // then grouped by key with the last entry kept. Example: two saved entries keyed the
            // same leave only the second. Saved X and Y numbers become points again.
            _assemblyGuideState = new AssemblyGuideState
            {
                BaseItemId = !string.IsNullOrWhiteSpace(data.BaseItemId) && existingItemIds.Contains(data.BaseItemId)
                    ? data.BaseItemId
                    : null,
                MaterialThicknessMm = data.MaterialThicknessMm > 0 ? data.MaterialThicknessMm : 4.0,
                DetectionToleranceMm = Math.Max(0, data.DetectionToleranceMm),
                Pairs = (data.Pairs ?? new List<AssemblyGuidePairData>())
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.PairKey))
                    .Where(pair => (string.IsNullOrWhiteSpace(pair.FirstItemId) || existingItemIds.Contains(pair.FirstItemId))
                        && (string.IsNullOrWhiteSpace(pair.SecondItemId) || existingItemIds.Contains(pair.SecondItemId)))
                    .GroupBy(pair => pair.PairKey, StringComparer.Ordinal)
                    .Select(group => group.Last())
                    .Select(pair => new AssemblyGuidePairSetting
                    {
                        PairKey = pair.PairKey,
                        FirstItemId = pair.FirstItemId,
                        SecondItemId = pair.SecondItemId,
                        Confirmed = pair.Confirmed,
                        Excluded = pair.Excluded,
                        MountAngleDegrees = Math.Clamp(pair.MountAngleDegrees, -180, 180),
                        FlipSecondPanel = pair.FlipSecondPanel,
                        FirstEdgeIsManual = pair.FirstEdgeIsManual,
                        FirstStartLocal = new Point(pair.FirstStartX, pair.FirstStartY),
                        FirstEndLocal = new Point(pair.FirstEndX, pair.FirstEndY),
                        SecondEdgeIsManual = pair.SecondEdgeIsManual,
                        SecondStartLocal = new Point(pair.SecondStartX, pair.SecondStartY),
                        SecondEndLocal = new Point(pair.SecondEndX, pair.SecondEndY)
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Ordinal linear search over the live pairs that returns the first match. A blank key
        /// returns null.
        /// </summary>
        private AssemblyGuidePairSetting? FindAssemblyGuidePairSetting(string? pairKey)
        {
            if (string.IsNullOrWhiteSpace(pairKey))
            {
                return null;
            }

            return _assemblyGuideState.Pairs.FirstOrDefault(pair =>
                string.Equals(pair.PairKey, pairKey, StringComparison.Ordinal));
        }

        /// <summary>
        /// An existing pair gets the ids of the non-null items passed in, and a null item keeps the
        /// stored id. A new pair starts at a 90-degree mount angle and is appended to the live
        /// state, so the next save includes it.
        /// </summary>
        private AssemblyGuidePairSetting GetOrCreateAssemblyGuidePairSetting(string pairKey, WorkspaceItem? firstItem, WorkspaceItem? secondItem)
        {
            var existing = FindAssemblyGuidePairSetting(pairKey);
            if (existing != null)
            {
                if (firstItem != null)
                {
                    existing.FirstItemId = firstItem.Id;
                }

                if (secondItem != null)
                {
                    existing.SecondItemId = secondItem.Id;
                }

                return existing;
            }

            var created = new AssemblyGuidePairSetting
            {
                PairKey = pairKey,
                FirstItemId = firstItem?.Id,
                SecondItemId = secondItem?.Id,
                MountAngleDegrees = 90
            };
            _assemblyGuideState.Pairs.Add(created);
            return created;
        }

        /// <summary>
        /// Replaces the whole state object, so anything still holding the old object no longer sees
        /// the live state.
        /// </summary>
        private void ClearAssemblyGuideState()
        {
            _assemblyGuideState = new AssemblyGuideState();
        }

        private void OpenAssemblyCheck_Click(object? sender, RoutedEventArgs e)
        {
            // The feature check runs before any dialog state is built.
            if (!EnsureFeatureAvailable(Mitania.Licensing.ProductFeature.Assembly3D, "Montaggio 3D"))
                return;

            OpenAssemblyCheckDialog();
        }

        /// <summary>
        /// Opens the guided assembly check beside the workspace (modeless, since pairs are picked
        /// on the canvas while it is open). Controls and handlers live in AssemblyCheckDialogState;
        /// the first check runs on Loaded and the canvas hook is removed on Closed.
        /// </summary>
        private void OpenAssemblyCheckDialog()
        {
            // The confirmed and excluded key sets are copies taken when the dialog opens. Pairs
            // marked both ways appear in both sets.
            var state = new AssemblyCheckDialogState
            {
                owner = this,
                confirmedPairs = new HashSet<string>(_assemblyGuideState.Pairs.Where(pair => pair.Confirmed).Select(pair => pair.PairKey), StringComparer.Ordinal),
                excludedPairs = new HashSet<string>(_assemblyGuideState.Pairs.Where(pair => pair.Excluded).Select(pair => pair.PairKey), StringComparer.Ordinal)
            };
            // Theme brushes are read from resources. Fixed colours are used when a resource is
            // missing.
            state.primaryTextBrush = state.GetDialogBrush("PrimaryTextBrush", System.Windows.Media.Brushes.WhiteSmoke);
            state.secondaryPanelBrush = state.GetDialogBrush("SecondaryPanelBackgroundBrush", new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 40, 48)));
            state.samePair = state.IsSelectedPair;
            // Owned by the main window, so it stays above it and opens centred on it.
            state.dialog = new Window
            {
                Title = Loc.T("Verifica montaggio"),
                Owner = this,
                Width = 760,
                Height = 720,
                MinWidth = 560,
                MinHeight = 480,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = state.GetDialogBrush("WindowBackgroundBrush", new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 26, 32))),
                Foreground = state.primaryTextBrush
            };

            // Local helpers keep control creation uniform. Text passed to MakeButton and MakeText
            // goes through Loc.T.
            System.Windows.Controls.Button MakeButton(string text, RoutedEventHandler handler)
            {
                var button = new System.Windows.Controls.Button { Content = Loc.T(text), Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(10, 4, 10, 4), Style = state.GetDialogStyle("ActionButtonStyle") };
                button.Click += handler;
                return button;
            }

            System.Windows.Controls.TextBlock MakeText(string text) =>
                new() { Text = Loc.T(text), Foreground = state.primaryTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };

            System.Windows.Controls.WrapPanel Row(params UIElement[] children)
            {
                var row = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                foreach (UIElement child in children)
                    row.Children.Add(child);
                return row;
            }

            state.thicknessBox = new System.Windows.Controls.TextBox { Text = Fmt(_assemblyGuideState.MaterialThicknessMm), Width = 70, Margin = new Thickness(6, 0, 16, 6) };
            state.toleranceBox = new System.Windows.Controls.TextBox { Text = Fmt(_assemblyGuideState.DetectionToleranceMm), Width = 70, Margin = new Thickness(6, 0, 16, 6) };
            state.onlySelectedCheckBox = new System.Windows.Controls.CheckBox { Content = Loc.T("Solo oggetti selezionati"), Foreground = state.primaryTextBrush, Margin = new Thickness(0, 0, 0, 6) };
            state.onlySelectedCheckBox.Checked += state.OnlySelectedCheckBox_Checked;
            state.onlySelectedCheckBox.Unchecked += state.OnlySelectedCheckBox_Unchecked;
            state.basePanelComboBox = new System.Windows.Controls.ComboBox { MinWidth = 280, Margin = new Thickness(6, 0, 0, 6) };
            state.basePanelComboBox.SelectionChanged += state.BasePanelComboBox_SelectionChanged;
            state.summaryText = MakeText(string.Empty);
            state.summaryText.FontWeight = FontWeights.SemiBold;
            state.simpleHintText = MakeText(string.Empty);
            state.canvasPairButton = MakeButton(Loc.K("Assembly.FixConnection"), state.CanvasPairButton_Click);
            state.reportListBox = new System.Windows.Controls.ListBox { DisplayMemberPath = nameof(AssemblyCheckRow.Title), MinHeight = 220, Margin = new Thickness(0, 6, 0, 6) };
            state.reportListBox.SelectionChanged += state.ReportListBox_SelectionChanged;
            state.pairEditorTitle = MakeText(string.Empty);
            state.pairAngleBox = new System.Windows.Controls.TextBox { Width = 70, Margin = new Thickness(6, 0, 16, 6) };
            state.flipSecondPanelCheckBox = new System.Windows.Controls.CheckBox { Content = Loc.T("Capovolgi secondo pannello"), Foreground = state.primaryTextBrush, Margin = new Thickness(0, 0, 0, 6) };
            state.confirmSelectedPairButton = MakeButton("Conferma coppia", state.ConfirmSelectedPairButton_Click);
            state.excludeSelectedPairButton = MakeButton("Escludi coppia", state.ExcludeSelectedPairButton_Click);
            state.resetSelectedPairButton = MakeButton("Riconoscimento automatico", state.ResetSelectedPairButton_Click);

            // Controls are stacked top to bottom: settings, the base panel, the action row, the
            // summary, the report list, then the editor for the selected pair.
            var root = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
            root.Children.Add(Row(MakeText("Spessore materiale (mm)"), state.thicknessBox, MakeText("Tolleranza (mm)"), state.toleranceBox));
            root.Children.Add(state.onlySelectedCheckBox);
            root.Children.Add(Row(MakeText("Pannello base"), state.basePanelComboBox));
            root.Children.Add(Row(MakeButton("Verifica", state.VerifyAssemblyButton_Click), state.canvasPairButton, MakeButton("Apri risultato 3D", state.OpenPreview3DButton_Click), MakeButton("Pulisci evidenziazioni", state.ClearHighlightsButton_Click), MakeButton("Azzera montaggio", state.ResetAssemblyButton_Click)));
            root.Children.Add(state.summaryText);
            root.Children.Add(state.simpleHintText);
            root.Children.Add(state.reportListBox);
            root.Children.Add(state.pairEditorTitle);
            root.Children.Add(Row(MakeText("Angolo di montaggio (°)"), state.pairAngleBox, state.flipSecondPanelCheckBox));
            root.Children.Add(Row(state.confirmSelectedPairButton, state.excludeSelectedPairButton, state.resetSelectedPairButton));
            root.Children.Add(Row(MakeButton("Chiudi", state.CloseAssemblyDialogButton_Click)));
            // The scroll viewer keeps every control reachable when the dialog is shrunk to its 560
            // by 480 minimum.
            state.dialog.Content = new System.Windows.Controls.ScrollViewer { Content = root, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };

            // The delegate is stored in the state so the same instance can be removed from the
            // canvas later. The Preview event sees clicks before the canvas's child elements
            // handle them.
            state.canvasPairClickHandler = state.WorkspaceCanvas_PreviewMouseLeftButtonDown;
            WorkspaceCanvas.PreviewMouseLeftButtonDown += state.canvasPairClickHandler;
            state.dialog.Loaded += state.AssemblyDialog_Loaded;
            state.dialog.Closed += state.AssemblyDialog_Closed;
            state.dialog.Show();
        }

        /// <summary>
        /// The working area (screen minus task bar) of the monitor showing the window, converted
        /// from device pixels to WPF units. Before the window has a handle, the primary work area.
        /// </summary>
        private Rect GetCurrentMonitorWorkAreaInDips()
        {
            // Screen.WorkingArea is in device pixels. The composition target's device transform
            // converts them to DIPs for this window's scaling. Example: at 150 percent, a 2560 by
            // 1400 working area becomes about 1706.7 by 933.3.
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return SystemParameters.WorkArea;
            }

            var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
            // Without a presentation source the identity matrix is used, so the rectangle stays in
            // device pixels.
            var fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
            return new Rect(
                fromDevice.Transform(new Point(area.Left, area.Top)),
                fromDevice.Transform(new Point(area.Right, area.Bottom)));
        }
    }
}
