/*
 * Handles keyboard entry of exact sizes while a rectangle or square is being drawn, loading of the
 * release-history list, a push-to-talk key hook for the remote voice session, drag-and-drop
 * reordering of the three job tabs, and clamping of rotary-axis settings. Rectangle entry keeps
 * its state in shared fields (active field 0 = width, 1 = height, typed texts, lock flags), and
 * each path ends in FinalizeRectangleCreation or CancelRectangleCreation, both of which call
 * ResetRectangleNumericCreationState. Release history is read online through a manifest pointer,
 * then from a local cache, then from a local-notes fallback. Tab drags begin in the mouse handlers
 * and end in MainJobTabs_Drop, which stores the new order in the layout state and saves it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SkiaSharp;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mitania.Licensing;
using DrawingPoint = System.Windows.Point;
using Path = System.IO.Path;


namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Switches the active numeric field between width (0) and height (1); any typed text stays
        /// in its field.
        /// </summary>
        private void MoveRectangleNumericInputToNextField()
        {
            if (_rectangleNumericActiveField == 0)
            {
                // Width can be left only once it is locked and parses to a positive number;
                // otherwise the width field stays active and only the preview and message are
                // refreshed.
                if (!_rectangleWidthLocked || !TryParseRectangleDimension(_rectangleWidthInput, out _))
                {
                    UpdateStatus("Rettangolo: inserisci una larghezza valida prima di passare all'altezza.");
                    UpdateRectangleNumericPreview();
                    return;
                }

                _rectangleNumericActiveField = 1;
                UpdateStatus("Rettangolo: inserisci l'altezza e premi INVIO.");
            }
            else
            {
                // From height the switch always goes back to width with no check, so TAB can be
                // used to correct a width after the height has been reached.
                _rectangleNumericActiveField = 0;
                UpdateStatus("Rettangolo: modifica la larghezza, poi TAB per tornare all'altezza.");
            }

            UpdateRectangleNumericPreview();
        }

        /// <summary>
        /// Does nothing outside live rectangle creation; otherwise rebuilds the shape and writes a
        /// status line naming the active field.
        /// </summary>
        private void UpdateRectangleNumericPreview()
        {
            if (!IsLiveRectangleCreation())
            {
                return;
            }

            // Re-runs the creation update at the last pointer position so that newly typed values
            // change the shape even when the mouse has not moved.
            UpdateCreationItem(_rectangleLastPointerCanvasPoint);
            var activeName = _creationPerfectShape
                ? "lato"
                : _rectangleNumericActiveField == 0 ? "larghezza" : "altezza";
            // In square mode the width text serves as the side, because field 0 is never left
            // there. An empty input is shown as an ellipsis; "25" is shown as "25 mm".
            var activeValue = _rectangleNumericActiveField == 0 ? _rectangleWidthInput : _rectangleHeightInput;
            var tabText = _creationPerfectShape ? string.Empty : " | TAB cambia campo";
            var shapeName = _creationPerfectShape ? "Quadrato" : "Rettangolo";
            UpdateStatus(Loc.F("Status.138", $"{shapeName}: {activeName} {(string.IsNullOrWhiteSpace(activeValue) ? "..." : activeValue + " mm")}{tabText} | INVIO conferma | ESC annulla"));
        }

        /// <summary>
        /// Builds the width and height labels for the on-canvas measurement. The return value tells
        /// the caller whether to use the numeric-entry style, which marks the active field with
        /// brackets and a caret.
        /// </summary>
        private bool TryGetRectangleCreationMeasurementTexts(
            WorkspaceItem item,
            out string widthText,
            out string heightText)
        {
            // Absolute values are used, so a rectangle dragged up or to the left (negative size)
            // still shows positive figures. These defaults are also the result for non-rectangles,
            // which return false.
            widthText = $"W {Math.Abs(item.Width):0.###} mm";
            heightText = $"H {Math.Abs(item.Height):0.###} mm";

            if (item.Kind != WorkspaceItemKind.Rectangle)
            {
                return false;
            }

            if (_creationPerfectShape)
            {
                // Typed text wins over the measured size. A square shows a single L label with an
                // empty height label and returns true only while numeric input is active.
                var sideText = string.IsNullOrWhiteSpace(_rectangleWidthInput)
                    ? Math.Abs(item.Width).ToString("0.###", CultureInfo.CurrentCulture)
                    : _rectangleWidthInput;
                widthText = _rectangleNumericInputActive ? $"L [{sideText}|] mm" : $"L {sideText} mm";
                heightText = string.Empty;
                return _rectangleNumericInputActive;
            }

            if (!_rectangleNumericInputActive)
            {
                return false;
            }

            var activeWidthText = string.IsNullOrWhiteSpace(_rectangleWidthInput)
                ? Math.Abs(item.Width).ToString("0.###", CultureInfo.CurrentCulture)
                : _rectangleWidthInput;
            var activeHeightText = string.IsNullOrWhiteSpace(_rectangleHeightInput)
                ? Math.Abs(item.Height).ToString("0.###", CultureInfo.CurrentCulture)
                : _rectangleHeightInput;

            // Example: width field active, typed "12,5", item height -8 → "W [12,5|] mm" and "H 8
            // mm", return true.
            widthText = _rectangleNumericActiveField == 0 ? $"W [{activeWidthText}|] mm" : $"W {activeWidthText} mm";
            heightText = _rectangleNumericActiveField == 1 ? $"H [{activeHeightText}|] mm" : $"H {activeHeightText} mm";
            return true;
        }

        /// <summary>
        /// Commits the rectangle being created. It returns false and leaves creation running if no
        /// live creation exists or any size is below 0.1 mm.
        /// </summary>
        private bool FinalizeRectangleCreation(string status)
        {
            if (!IsLiveRectangleCreation() || _creationItem == null)
            {
                return false;
            }

            // A locked typed value is checked as well as the live item size, so a typed width of
            // 0.05 is refused even if the shape on screen is larger. Values that do not parse
            // count as passing here, because the parser rejects them first.
            if ((_rectangleWidthLocked &&
                 TryParseRectangleDimension(_rectangleWidthInput, out var exactWidth) &&
                 exactWidth < 0.1) ||
                (_rectangleHeightLocked &&
                 TryParseRectangleDimension(_rectangleHeightInput, out var exactHeight) &&
                 exactHeight < 0.1) ||
                _creationItem.Width < 0.1 ||
                _creationItem.Height < 0.1)
            {
                UpdateStatus(_creationPerfectShape
                    ? Loc.F("FinalDynamic.054", $"Quadrato: il lato deve essere almeno {0.1:0.###} mm.")
                    : $"Rettangolo: larghezza e altezza devono essere almeno {0.1:0.###} mm.");
                return false;
            }

            var item = _creationItem;
            // The item is selected while _creationItem still refers to it; the reference is
            // cleared right after.
            SelectItem(item);
            _creationItem = null;
            _creationRegularPolygonSides = 0;
            _creationRegularShapeKind = RegularShapeKind.Polygon;
            _creationPerfectShape = false;
            _interactionMode = WorkspaceInteractionMode.None;
            // Mouse capture, the override cursor and both guides are released here in the same way
            // as in CancelRectangleCreation, so the workspace returns to normal input.
            WorkspaceCanvas.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
            HideSnapCadGuide();
            ClearWorkspaceCreationProjectionGuide();

            ResetRectangleNumericCreationState();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            // The final size is read from the item after the numeric state has been reset, so it
            // reports the committed geometry and not the typed text.
            UpdateStatus(Loc.F("FinalDynamic.088", $"{status} {item.Width:0.###} × {item.Height:0.###} mm."));
            // Focus moves to the workspace so the arrow keys can move the new shape straight away.
            FocusWorkspaceForImmediateKeyboardNudge();
            return true;
        }

        /// <summary>
        /// Discards an in-progress rectangle. The item is removed from the canvas and the item list
        /// only when the creation item is a rectangle; the mode, capture, cursor, guides and
        /// numeric state are reset in every case.
        /// </summary>
        private void CancelRectangleCreation(string? status = null)
        {
            if (_creationItem?.Kind == WorkspaceItemKind.Rectangle)
            {
                // The item may have no visual yet if creation is cancelled before its first
                // render.
                if (_creationItem.Visual != null)
                {
                    WorkspaceCanvas.Children.Remove(_creationItem.Visual);
                }

                _workspaceItems.Remove(_creationItem);
                _creationItem = null;
                _creationPerfectShape = false;
                SelectItem(null);
            }

            _creationRegularPolygonSides = 0;
            _creationRegularShapeKind = RegularShapeKind.Polygon;
            _creationPerfectShape = false;
            _interactionMode = WorkspaceInteractionMode.None;
            WorkspaceCanvas.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
            HideSnapCadGuide();
            ClearWorkspaceCreationProjectionGuide();
            ResetRectangleNumericCreationState();
            UpdateOperationPanelUI();
            QueueSkiaWorkspaceRenderRefresh();
            // Without a status text the current status line is kept.
            if (!string.IsNullOrWhiteSpace(status))
            {
                UpdateStatus(status);
            }
        }

        /// <summary>
        /// Returns the numeric-entry fields to idle defaults: width active, empty unlocked inputs,
        /// and direction +1 on both axes.
        /// </summary>
        private void ResetRectangleNumericCreationState()
        {
            _rectangleCreationGestureTracked = false;
            _rectangleCreationDragged = false;
            _rectangleCreationClickMode = false;
            _rectangleNumericInputActive = false;
            _rectangleNumericActiveField = 0;
            _rectangleWidthInput = string.Empty;
            _rectangleHeightInput = string.Empty;
            _rectangleWidthLocked = false;
            _rectangleHeightLocked = false;
            _rectangleCreationDirectionX = 1;
            _rectangleCreationDirectionY = 1;
            // The hint is rewritten only while the rectangle tool is current and the hint block
            // exists.
            if (_currentTool == WorkspaceTool.Rectangle && HintTextBlock != null)
            {
                HintTextBlock.Text = Loc.T("Rettangolo: trascina normalmente, oppure click sul primo punto, digita larghezza, TAB, altezza e INVIO");
            }
        }

        /// <summary>
        /// Parses a typed dimension and accepts only finite values above zero. Empty or blank text
        /// is false.
        /// </summary>
        private static bool TryParseRectangleDimension(string text, out double value)
        {
            value = 0d;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Both the culture's decimal separator and a comma become a dot before the invariant
            // parse. Example: " 12,5 " → "12.5" → 12.5, true. "1.234,5" becomes "1.234.5" and
            // fails, because grouping separators are not accepted.
            var normalized = text.Trim()
                .Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".")
                .Replace(',', '.');

            return double.TryParse(
                       normalized,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out value) &&
                   !double.IsNaN(value) &&
                   !double.IsInfinity(value) &&
                   value > 0d;
        }

        /// <summary>
        /// Turns a key into a digit or decimal-separator character for the typed inputs. Any other
        /// key gives '\0' and false.
        /// </summary>
        private static bool TryGetRectangleNumericCharacter(Key key, out char character)
        {
            var keyValue = (int)key;
            if (keyValue >= (int)Key.D0 && keyValue <= (int)Key.D9)
            {
                // Relies on D0–D9 and NumPad0–NumPad9 being contiguous enum ranges. For example
                // NumPad7 gives '7'.
                character = (char)('0' + (keyValue - (int)Key.D0));
                return true;
            }

            if (keyValue >= (int)Key.NumPad0 && keyValue <= (int)Key.NumPad9)
            {
                character = (char)('0' + (keyValue - (int)Key.NumPad0));
                return true;
            }

            if (key == Key.OemComma || key == Key.Decimal || key == Key.OemPeriod)
            {
                // The comma, period and numpad decimal keys all give the culture's separator,
                // which TryParseRectangleDimension then normalizes.
                character = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
                return true;
            }

            character = '\0';
            return false;
        }

        /// <summary>
        /// Returns the release list to show. Order of attempts: online history (then cached), then
        /// the file saved by an earlier run, then a fallback document built from the locally stored
        /// notes. The flag in the returned document is true only on the online path.
        /// </summary>
        private async Task<ReleaseHistoryDocument> LoadReleaseHistoryAsync(string installedVersion)
        {
            var normalizedInstalledVersion = PatchNotesCatalog.NormalizeVersion(installedVersion);
            // Local notes are non-empty only when the installed version matches the last version
            // recorded as available; see GetLocalReleaseNotesFallback.
            var localUpdateNotes = GetLocalReleaseNotesFallback(normalizedInstalledVersion);

            try
            {
                var manifestSource = GetEffectiveUpdateManifestSource(_appConfig.Update.ManifestSource);
                // Two reads happen here: the inner call reads the manifest to find the history
                // location, and the outer call reads the history itself. A failure in the second
                // read goes to the catch below.
                var manifestJson = await ReadTextSourceAsync(await ResolveHistorySourceFromManifestAsync(manifestSource));
                var normalizedNotes = PatchNotesCatalog.NormalizeEntries(DeserializeReleaseHistory(manifestJson).Releases, normalizedInstalledVersion);
                // Makes sure the installed version appears and is marked, even if the published
                // history does not list it.
                normalizedNotes = EnsureInstalledReleaseFallback(normalizedNotes, normalizedInstalledVersion, localUpdateNotes);
                if (normalizedNotes.Count == 0)
                {
                    throw new InvalidOperationException("Lo storico versioni online è vuoto.");
                }

                // The raw JSON is cached only after it has been parsed, checked for product and
                // found non-empty, so the cache never holds a payload that was refused here.
                SaveReleaseHistoryCache(manifestJson);
                return new ReleaseHistoryDocument(normalizedNotes, "Storico versioni caricato da Cloudflare R2.", true);
            }
            catch (Exception ex)
            {
                try
                {
                    // The cache goes through the same parsing and installed-version step. Any
                    // error here, including a missing file, is swallowed and leads to the local
                    // fallback below.
                    var cachedNotes = PatchNotesCatalog.NormalizeEntries(DeserializeReleaseHistory(File.ReadAllText(ReleaseHistoryCachePath)).Releases, normalizedInstalledVersion);
                    cachedNotes = EnsureInstalledReleaseFallback(cachedNotes, normalizedInstalledVersion, localUpdateNotes);
                    if (cachedNotes.Count > 0)
                    {
                        return new ReleaseHistoryDocument(cachedNotes, "Connessione non disponibile: sto mostrando l'ultimo storico salvato sul PC.", false);
                    }
                }
                catch
                {
                }

                var message = ex is null ? "Storico online non disponibile." : $"Storico online non disponibile: {ex.Message}";
                return ReleaseHistoryDocument.CreateFallback(normalizedInstalledVersion, localUpdateNotes, message);
            }
        }

        /// <summary>
        /// Reads the manifest at manifestSource and returns the history location it points to. If
        /// the manifest cannot be read or parsed, the URL stays null and the default file name next
        /// to the manifest is used.
        /// </summary>
        private async Task<string> ResolveHistorySourceFromManifestAsync(string manifestSource)
        {
            string? configuredHistoryUrl = null;
            try
            {
                var manifestJson = await ReadTextSourceAsync(manifestSource);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var manifest = JsonSerializer.Deserialize<ReleaseHistoryManifestPointer>(manifestJson, options);
                configuredHistoryUrl = manifest?.HistoryUrl?.Trim();
            }
            catch
            {
                // Se il manifest non e' leggibile, qui proviamo comunque fallback espliciti.
            }

            return ResolveReleaseHistorySource(manifestSource, configuredHistoryUrl);
        }

        /// <summary>
        /// Decides where the history file is. A configured absolute http(s) URL or rooted path is
        /// used as is. A relative one is resolved against the manifest: by URI rules for web
        /// manifests (".../app/manifest.json" + "history.json" → ".../app/history.json") or under
        /// the manifest's folder for files.
        /// </summary>
        private static string ResolveReleaseHistorySource(string manifestSource, string? configuredHistoryUrl)
        {
            if (!string.IsNullOrWhiteSpace(configuredHistoryUrl))
            {
                var normalized = configuredHistoryUrl.Trim();
                if (IsHttpUrl(normalized) || Path.IsPathRooted(normalized))
                {
                    return normalized;
                }

                if (IsHttpUrl(manifestSource) && Uri.TryCreate(manifestSource, UriKind.Absolute, out var manifestUri))
                {
                    return new Uri(manifestUri, normalized).AbsoluteUri;
                }

                // For file manifests the relative path is made absolute with GetFullPath.
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(manifestSource) ?? string.Empty, normalized));
            }

            if (IsHttpUrl(manifestSource) && Uri.TryCreate(manifestSource, UriKind.Absolute, out var baseUri))
            {
                return new Uri(baseUri, DefaultReleaseHistoryFileName).AbsoluteUri;
            }

            // Without a configured URL the default name is placed next to a file manifest. This
            // path is not passed through GetFullPath, so a relative manifest path gives a relative
            // result.
            return Path.Combine(Path.GetDirectoryName(manifestSource) ?? string.Empty, DefaultReleaseHistoryFileName);
        }

        /// <summary>
        /// Reads the text from either a web source or a file. Errors, including the 10-second
        /// timeout, propagate to the caller.
        /// </summary>
        private static async Task<string> ReadTextSourceAsync(string source)
        {
            if (IsHttpUrl(source))
            {
                // A new HttpClient with a 10-second timeout is created and disposed for each call.
                using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                return await client.GetStringAsync(source);
            }

            if (!File.Exists(source))
            {
                throw new FileNotFoundException("File storico versioni non trovato.", source);
            }

            return await File.ReadAllTextAsync(source);
        }

        /// <summary>
        /// Parses the history with case-insensitive property names and returns a payload whose
        /// release list is never null.
        /// </summary>
        private static ReleaseHistoryPayload DeserializeReleaseHistory(string json)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var payload = JsonSerializer.Deserialize<ReleaseHistoryPayload>(json, options);
            // A JSON literal null deserializes to null and is refused.
            if (payload is null)
            {
                throw new InvalidOperationException("Storico versioni non valido o vuoto.");
            }

            // A blank product field is accepted; a different product name is refused, and the
            // online or cache path falls back.
            if (!string.IsNullOrWhiteSpace(payload.Product) &&
                !payload.Product.Equals("Vectorforge", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Lo storico appartiene a '{payload.Product}' e non a Vectorforge.");
            }

            payload.Releases ??= new List<ReleaseHistoryEntry>();
            return payload;
        }

        /// <summary>
        /// Overwrites the cache file and creates its folder if needed. Any IO failure is ignored,
        /// so a failed cache write never hides online data that has already loaded.
        /// </summary>
        private static void SaveReleaseHistoryCache(string historyJson)
        {
            try
            {
                var directory = Path.GetDirectoryName(ReleaseHistoryCachePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(ReleaseHistoryCachePath, historyJson);
            }
            catch
            {
                // Se la cache non e' scrivibile continuiamo lo stesso.
            }
        }

        /// <summary>
        /// Returns the notes stored in the app config, trimmed, or empty.
        /// </summary>
        private string GetLocalReleaseNotesFallback(string installedVersion)
        {
            // The config is normalized first so that the Update section and its version string can
            // be read below.
            _appConfig.Normalize();
            // Both versions are compared after normalization and without regard to case. A
            // mismatch means the stored notes belong to a different version and are not used.
            var lastAvailableVersion = PatchNotesCatalog.NormalizeVersion(_appConfig.Update.LastAvailableVersion);
            if (!installedVersion.Equals(lastAvailableVersion, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return _appConfig.Update.LastReleaseNotes?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Makes sure the installed version is present in the list and marked as installed.
        /// </summary>
        private static IReadOnlyList<ReleaseHistoryEntry> EnsureInstalledReleaseFallback(
            IReadOnlyList<ReleaseHistoryEntry> releases,
            string installedVersion,
            string localNotes)
        {
            // Works on a copy of the list, so the caller's list is not resized.
            var normalizedReleases = releases.ToList();
            var existing = normalizedReleases.FirstOrDefault(entry =>
                entry.Version.Equals(installedVersion, StringComparison.OrdinalIgnoreCase));
            // If the entry exists, it is marked and its empty notes are filled from the local
            // notes. The list is returned in its incoming order without re-sorting.
            if (existing != null)
            {
                existing.IsInstalled = true;
                if (string.IsNullOrWhiteSpace(existing.Notes) && !string.IsNullOrWhiteSpace(localNotes))
                {
                    existing.Notes = localNotes;
                }

                return normalizedReleases;
            }

            // A blank installed version adds nothing, but the list is still sorted below.
            if (!string.IsNullOrWhiteSpace(installedVersion))
            {
                normalizedReleases.Add(new ReleaseHistoryEntry
                {
                    Version = installedVersion,
                    Notes = string.IsNullOrWhiteSpace(localNotes)
                        ? "Le note di questa versione non risultano ancora presenti nello storico pubblicato."
                        : localNotes,
                    IsInstalled = true
                });
            }

            // After a new entry is added, the list is sorted newest first so that the entry lands
            // in its version position.
            return normalizedReleases
                .OrderByDescending(entry => ParseReleaseVersion(entry.Version))
                .ToArray();
        }

        private static Version ParseReleaseVersion(string value)
        {
            return Version.TryParse(PatchNotesCatalog.NormalizeVersion(value), out var version)
                ? version
                : new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Registers the push-to-talk key hook once; the flag keeps repeated calls from adding a
        /// second handler.
        /// </summary>
        private void InitializeRemoteVoiceKeyboardPushToTalk()
        {
            if (_remoteVoiceKeyboardHandlersInitialized)
            {
                return;
            }

            _remoteVoiceKeyboardHandlersInitialized = true;
            // The final true argument means key presses already handled by focused controls still
            // reach the hook.
            AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(RemoteVoiceKeyboard_PreviewKeyDown), true);
        }

        /// <summary>
        /// Turns remote voice push-to-talk on when the configured shortcut is pressed. Only the
        /// key-down side is handled here.
        /// </summary>
        private void RemoteVoiceKeyboard_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!IsProFeatureAvailable(ProductFeature.Remote))
            {
                return;
            }

            if (!MatchesConfiguredShortcut("remote.voice.push-to-talk", e))
            {
                return;
            }

            // The key is marked handled before the repeat check, so holding it down does not let
            // auto-repeats reach other bindings. Only the first press turns talking on.
            e.Handled = true;
            if (e.IsRepeat)
            {
                return;
            }

            // The session is read into a local once, so the null check and the call use the same
            // instance.
            var liveCanvas = _liveCanvasSession;
            if (liveCanvas is null)
            {
                UpdateStatus("Apri prima Vectorforge Remote e collega il telefono tramite QR HTTPS.");
                return;
            }

            liveCanvas.SetVoicePushToTalk(true, out var status);
            UpdateStatus(status);
        }

        /// <summary>
        /// Records a possible tab drag: the TabItem under the pointer and the press position.
        /// </summary>
        private void MainJobTabs_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _mainJobTabDragCandidate = FindMainJobTabFromSource(e.OriginalSource as DependencyObject);
            if (_mainJobTabDragCandidate != null)
            {
                // Only tabs that belong directly to MainJobTabs can be dragged; a TabItem from a
                // nested control is dropped as a candidate.
                if (!MainJobTabs.Items.Contains(_mainJobTabDragCandidate))
                {
                    _mainJobTabDragCandidate = null;
                }
            }

            // The start point is stored on every press, candidate or not, and is compared against
            // the system drag threshold in the move handler.
            _mainJobTabDragStartPoint = e.GetPosition(MainJobTabs);
        }

        private void MainJobTabs_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _mainJobTabDragCandidate = null;
        }

        /// <summary>
        /// Starts the drag once the pointer has moved far enough with the left button held.
        /// </summary>
        private void MainJobTabs_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Releasing the button outside the tab control clears the candidate here, in case the
            // button-up handler did not run.
            if (e.LeftButton != MouseButtonState.Pressed || _mainJobTabDragCandidate is null)
            {
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    _mainJobTabDragCandidate = null;
                }

                return;
            }

            var currentPoint = e.GetPosition(MainJobTabs);
            // The drag starts as soon as either axis reaches the system minimum drag distance.
            var delta = currentPoint - _mainJobTabDragStartPoint;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            var draggedTab = _mainJobTabDragCandidate;
            // The candidate is cleared before DoDragDrop, which runs to completion before
            // returning, so one press starts at most one drag.
            _mainJobTabDragCandidate = null;
            var originalOpacity = draggedTab.Opacity;
            try
            {
                draggedTab.Opacity = 0.65;
                DragDrop.DoDragDrop(MainJobTabs, draggedTab, DragDropEffects.Move);
            }
            finally
            {
                // The opacity is restored in finally, so the tab is not left faded if the drag
                // throws.
                draggedTab.Opacity = originalOpacity;
            }
        }

        /// <summary>
        /// Allows a Move only when the payload is one of this control's own TabItems and the
        /// pointer is over the header row; otherwise None. Both cases are marked handled.
        /// </summary>
        private void MainJobTabs_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(TabItem)) ||
                e.Data.GetData(typeof(TabItem)) is not TabItem draggedTab ||
                !MainJobTabs.Items.Contains(draggedTab) ||
                !IsPointOnMainJobTabHeaderStrip(e.GetPosition(MainJobTabs)))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// Moves the dropped tab to the slot under the pointer, selects it, and saves the order.
        /// </summary>
        private void MainJobTabs_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(TabItem)) ||
                e.Data.GetData(typeof(TabItem)) is not TabItem draggedTab ||
                !MainJobTabs.Items.Contains(draggedTab))
            {
                return;
            }

            var point = e.GetPosition(MainJobTabs);
            if (!IsPointOnMainJobTabHeaderStrip(point))
            {
                return;
            }

            var oldIndex = MainJobTabs.Items.IndexOf(draggedTab);
            // The insert index counts positions with the dragged tab still in the list.
            var targetIndex = GetMainJobTabInsertIndex(point, draggedTab);
            if (oldIndex < 0 || targetIndex < 0)
            {
                return;
            }

            // Removing the tab shifts later positions down by one. Example: tabs A,B,C, A dropped
            // past C's midpoint → insert index 3 → 2 → order B,C,A.
            if (oldIndex < targetIndex)
            {
                targetIndex--;
            }

            // The index is clamped to a valid position. A drop that lands back on the same index
            // only reselects the tab.
            targetIndex = Math.Max(0, Math.Min(targetIndex, MainJobTabs.Items.Count - 1));
            if (targetIndex == oldIndex)
            {
                draggedTab.IsSelected = true;
                e.Handled = true;
                return;
            }

            MainJobTabs.Items.RemoveAt(oldIndex);
            MainJobTabs.Items.Insert(targetIndex, draggedTab);
            MainJobTabs.SelectedItem = draggedTab;
            // The order is written into the layout state before that state is saved, so the saved
            // state holds the new order.
            CaptureMainJobTabOrderToLayoutState();
            SaveUiDockLayoutState();
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// Default order of the three tab IDs; NormalizeMainJobTabOrder also uses it as the set of
        /// allowed IDs.
        /// </summary>
        private static List<string> CreateDefaultMainJobTabOrder()
        {
            return new List<string>
            {
                MainJobMoveTabOrderId,
                MainJobPreviewTabOrderId,
                MainJobConsoleTabOrderId
            };
        }

        /// <summary>
        /// Reorders the tabs to match the saved order, writing the normalized order back into the
        /// layout state.
        /// </summary>
        private void ApplyMainJobTabOrderFromLayoutState()
        {
            if (MainJobTabs == null)
            {
                return;
            }

            var normalizedOrder = NormalizeMainJobTabOrder(_uiDockLayoutState.MainJobTabOrder);
            // Writing the normalized order back means unknown or duplicate IDs are dropped from
            // the saved state the next time it is saved.
            _uiDockLayoutState.MainJobTabOrder = normalizedOrder;
            var selectedTab = MainJobTabs.SelectedItem as TabItem;

            for (var targetIndex = 0; targetIndex < normalizedOrder.Count; targetIndex++)
            {
                var tab = GetMainJobTabByOrderId(normalizedOrder[targetIndex]);
                if (tab is null)
                {
                    continue;
                }

                var currentIndex = MainJobTabs.Items.IndexOf(tab);
                if (currentIndex < 0 || currentIndex == targetIndex)
                {
                    continue;
                }

                MainJobTabs.Items.RemoveAt(currentIndex);
                // Tabs are moved one at a time into their target slots. Math.Min keeps the insert
                // position inside the list that has just been shortened by one.
                MainJobTabs.Items.Insert(Math.Min(targetIndex, MainJobTabs.Items.Count), tab);
            }

            // Remove and Insert can change the selection, so the tab selected before reordering is
            // selected again.
            if (selectedTab != null && MainJobTabs.Items.Contains(selectedTab))
            {
                MainJobTabs.SelectedItem = selectedTab;
            }
        }

        /// <summary>
        /// Rebuilds the stored order from the current tab order. Only the three known tabs are
        /// recognised, by reference; other items and repeated IDs are skipped.
        /// </summary>
        private void CaptureMainJobTabOrderToLayoutState()
        {
            if (MainJobTabs == null || _uiDockLayoutState is null)
            {
                return;
            }

            var capturedOrder = new List<string>();
            foreach (var item in MainJobTabs.Items)
            {
                if (item is TabItem tab && TryGetMainJobTabOrderId(tab, out var id) && !capturedOrder.Contains(id, StringComparer.Ordinal))
                {
                    capturedOrder.Add(id);
                }
            }

            _uiDockLayoutState.MainJobTabOrder = NormalizeMainJobTabOrder(capturedOrder);
        }

        /// <summary>
        /// Keeps known IDs from the stored order in first-seen order, skipping blanks, unknown IDs
        /// and repeats, then appends any missing defaults. Example: [Preview, x, Preview] →
        /// [Preview, Move, Console]; null → the default order.
        /// </summary>
        private static List<string> NormalizeMainJobTabOrder(IEnumerable<string>? storedOrder)
        {
            var defaults = CreateDefaultMainJobTabOrder();
            var allowed = new HashSet<string>(defaults, StringComparer.Ordinal);
            var normalized = new List<string>();

            if (storedOrder != null)
            {
                foreach (var id in storedOrder)
                {
                    if (!string.IsNullOrWhiteSpace(id) &&
                        allowed.Contains(id) &&
                        !normalized.Contains(id, StringComparer.Ordinal))
                    {
                        normalized.Add(id);
                    }
                }
            }

            foreach (var id in defaults)
            {
                if (!normalized.Contains(id, StringComparer.Ordinal))
                {
                    normalized.Add(id);
                }
            }

            return normalized;
        }

        /// <summary>
        /// Maps an order ID to its tab; an unknown ID gives null, and callers skip it.
        /// </summary>
        private TabItem? GetMainJobTabByOrderId(string id)
        {
            return id switch
            {
                MainJobMoveTabOrderId => MainJobMoveTab,
                MainJobPreviewTabOrderId => MainJobPreviewTab,
                MainJobConsoleTabOrderId => MainJobConsoleTab,
                _ => null
            };
        }

        /// <summary>
        /// Reverse of GetMainJobTabByOrderId, matched by object identity. Any other tab gives false
        /// and an empty ID.
        /// </summary>
        private bool TryGetMainJobTabOrderId(TabItem tab, out string id)
        {
            if (ReferenceEquals(tab, MainJobMoveTab))
            {
                id = MainJobMoveTabOrderId;
                return true;
            }

            if (ReferenceEquals(tab, MainJobPreviewTab))
            {
                id = MainJobPreviewTabOrderId;
                return true;
            }

            if (ReferenceEquals(tab, MainJobConsoleTab))
            {
                id = MainJobConsoleTabOrderId;
                return true;
            }

            id = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns the index of the first other tab whose horizontal midpoint is to the right of
        /// the pointer, or the item count for "after the last tab". Only X is compared.
        /// </summary>
        private int GetMainJobTabInsertIndex(DrawingPoint point, TabItem draggedTab)
        {
            var lastIndex = MainJobTabs.Items.Count;
            for (var index = 0; index < MainJobTabs.Items.Count; index++)
            {
                if (MainJobTabs.Items[index] is not TabItem candidate || ReferenceEquals(candidate, draggedTab))
                {
                    continue;
                }

                // TranslatePoint gives the candidate's left edge in tab-control coordinates, so
                // the midpoint and the pointer use the same coordinate space.
                var relativePoint = candidate.TranslatePoint(new DrawingPoint(0, 0), MainJobTabs);
                var midpoint = relativePoint.X + (candidate.ActualWidth / 2d);
                if (point.X < midpoint)
                {
                    return index;
                }
            }

            return lastIndex;
        }

        /// <summary>
        /// True when the pointer's Y falls within the vertical band covered by all laid-out tab
        /// headers. X is not checked.
        /// </summary>
        private bool IsPointOnMainJobTabHeaderStrip(DrawingPoint point)
        {
            var minimumHeaderY = double.MaxValue;
            var maximumHeaderY = double.MinValue;
            var foundHeader = false;

            foreach (var item in MainJobTabs.Items)
            {
                // Tabs with zero size (not laid out or collapsed) would distort the band and are
                // skipped.
                if (item is not TabItem tab || tab.ActualHeight <= 0d || tab.ActualWidth <= 0d)
                {
                    continue;
                }

                var relativePoint = tab.TranslatePoint(new DrawingPoint(0, 0), MainJobTabs);
                minimumHeaderY = Math.Min(minimumHeaderY, relativePoint.Y);
                maximumHeaderY = Math.Max(maximumHeaderY, relativePoint.Y + tab.ActualHeight);
                foundHeader = true;
            }

            // A 2-unit margin above and below accepts drops on the header edge. With no measured
            // header the result is false.
            return foundHeader && point.Y >= minimumHeaderY - 2d && point.Y <= maximumHeaderY + 2d;
        }

        /// <summary>
        /// Walks up from the element that was clicked to the nearest TabItem, or null.
        /// </summary>
        private static TabItem? FindMainJobTabFromSource(DependencyObject? source)
        {
            var current = source;
            while (current != null)
            {
                if (current is TabItem tab)
                {
                    return tab;
                }

                // Elements that are not Visuals (text content inside a header, for example) have
                // no visual parent, so the logical parent is used for them.
                current = current is Visual
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Returns π × diameter in millimetres. A diameter that is not finite or not positive is
        /// replaced by 50, and others are clamped to 1–10000. Example: 0 → 50 → about 157.08; 20000
        /// → 10000 → about 31415.9.
        /// </summary>
        private static double ComputeRotaryCircumferenceMm(double diameterMm)
        {
            var safeDiameter = double.IsFinite(diameterMm) && diameterMm > 0
                ? Math.Clamp(diameterMm, 1.0, 10000.0)
                : 50.0;
            return Math.PI * safeDiameter;
        }

        /// <summary>
        /// A value that is not finite or not positive becomes 200; others are clamped to 1–100000.
        /// </summary>
        private static double SafeRotaryMotorStepsPerRev(double value)
        {
            if (!double.IsFinite(value) || value <= 0)
            {
                return 200.0;
            }

            return Math.Clamp(value, 1.0, 100000.0);
        }

        /// <summary>
        /// A value that is not finite or not positive becomes 16; others are clamped to 1–512.
        /// </summary>
        private static double SafeRotaryMicrosteps(double value)
        {
            if (!double.IsFinite(value) || value <= 0)
            {
                return 16.0;
            }

            return Math.Clamp(value, 1.0, 512.0);
        }

        /// <summary>
        /// A value that is not finite or not positive becomes 1; others are clamped to 0.001–1000,
        /// so fractional ratios are kept.
        /// </summary>
        private static double SafeRotaryGearRatio(double value)
        {
            if (!double.IsFinite(value) || value <= 0)
            {
                return 1.0;
            }

            return Math.Clamp(value, 0.001, 1000.0);
        }
    }
}
