/*
 * Builds a plain-text snapshot of the workspace and process for the performance dialog and copies
 * it to the clipboard. It also turns photo-engraving test settings into a calibration chart.
 * NormalizePhotoEngravingTestSettings clamps the settings into range. BuildPhotoTestSections
 * expands them into titled sections of sample definitions, chosen by the selected scope. The
 * layout, summary, validation and canvas preview each call BuildPhotoTestSections again rather
 * than sharing one result, so they agree only while the settings object is not changed between
 * those calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Text.Encodings.Web;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using WpfPath = System.Windows.Shapes.Path;
using WpfPoint = System.Windows.Point;

namespace Mitania
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Counts visible items and raster images in one pass over the workspace items, then reads
        /// live process and GC memory. It returns one labelled line per metric, with no trailing
        /// newline.
        /// </summary>
        private string BuildPerformanceDiagnosticsText()
        {
            int visibleItems = 0;
            int imageItems = 0;
            foreach (WorkspaceItem item in _workspaceItems)
            {
                // Visibility and kind are counted independently, so a visible image adds to both
                // counters.
                if (IsItemVisible(item))
                    visibleItems++;

                if (item.Kind == WorkspaceItemKind.Image)
                    imageItems++;
            }

            using Process process = Process.GetCurrentProcess();
            long processMemory = process.WorkingSet64;
            // Passing false means no collection is forced first, so the figure can include garbage
            // not yet collected and can differ between two calls.
            long managedMemory = GC.GetTotalMemory(false);
            // WPF keeps the rendering tier in the high word of RenderCapability.Tier, so shifting
            // by 16 yields the tier number 0, 1 or 2.
            int renderTier = RenderCapability.Tier >> 16;
            string renderMode = RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly
                ? "software / compatibilità"
                : "automatico, tier " + renderTier;
            // A limit of zero or less means uncapped. A limit of 60, for example, prints as "60
            // FPS".
            string frameRateLimit = GetWorkspaceFrameRateLimit() <= 0
                ? "illimitato - comportamento attuale"
                : GetWorkspaceFrameRateLimit() + " FPS";
            // Any value other than Fast or High falls to the balanced label, including an enum
            // value not listed here.
            string imagePreviewQuality = GetWorkspaceRasterPreviewQuality() switch
            {
                WorkspaceRasterPreviewQuality.Fast => "rapida",
                WorkspaceRasterPreviewQuality.High => "alta",
                _ => "bilanciata - comportamento attuale"
            };

            StringBuilder builder = new StringBuilder();
            // Counts are formatted with the invariant culture so the digits do not depend on the
            // user's locale settings.
            builder.AppendLine("Elementi canvas: " + _workspaceItems.Count.ToString(CultureInfo.InvariantCulture) + " (" + visibleItems.ToString(CultureInfo.InvariantCulture) + " visibili)");
            builder.AppendLine("Immagini raster: " + imageItems.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("Layer: " + _workspaceLayers.Count.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("Selezionati: " + GetSelectedItems().Count.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("Undo / Redo: " + _undoStack.Count.ToString(CultureInfo.InvariantCulture) + " / " + _redoStack.Count.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("Memoria processo: " + FormatByteSize(processMemory));
            builder.AppendLine("Memoria gestita .NET: " + FormatByteSize(managedMemory));
            builder.AppendLine("Rendering: " + renderMode);
            builder.AppendLine("Aggiornamento canvas: " + frameRateLimit);
            builder.AppendLine("Anteprima immagini: " + imagePreviewQuality);
            builder.AppendLine("Profilo risoluzione: " + GetInterfaceResolutionProfileDescription(_uiPreferences.InterfaceResolutionProfile));
            // Append rather than AppendLine keeps the text free of a trailing line break when it
            // is pasted.
            builder.Append("Modalità schermo piccolo: " + (_uiPreferences.CompactInterfaceMode ? "attiva" : "disattivata"));
            return builder.ToString();
        }

        /// <summary>
        /// The status line is updated only when the copy succeeds. Any failure is reported in a
        /// warning dialog parented to the given owner window instead of being thrown.
        /// </summary>
        private void CopyPerformanceDiagnosticsToClipboard(System.Windows.Window owner, string diagnostics)
        {
            try
            {
                // Clipboard.SetText rejects null, so a null payload becomes an empty string. The
                // clipboard can also throw when another process holds it open, which is why the
                // call sits in a try block.
                Clipboard.SetText(diagnostics ?? string.Empty);
                UpdateStatus("Dati prestazioni copiati.");
            }
            catch (Exception ex)
            {
                // The dialog text includes the exception message so the user sees why the copy
                // failed.
                Localization.LocalizedMessageBox.Show(owner,
                    Loc.F("Dynamic.002", $"Non sono riuscito a copiare i dati prestazioni.\n\n{ex.Message}"),
                    "Prestazioni",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Reads the scope from the Tag of the selected ComboBoxItem. With no selection, a
        /// non-ComboBoxItem entry or a Tag of another type, it returns Complete.
        /// </summary>
        private PhotoEngravingTestScope GetPhotoEngravingTestScope(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is PhotoEngravingTestScope scope)
                return scope;

            return PhotoEngravingTestScope.Complete;
        }

        /// <summary>
        /// Gives the human label used in the test summary. Complete and any value not listed map to
        /// the full-calibration label.
        /// </summary>
        private static string GetPhotoEngravingTestScopeLabel(PhotoEngravingTestScope scope)
        {
            return scope switch
            {
                PhotoEngravingTestScope.Exposure => "Solo esposizione P/V",
                PhotoEngravingTestScope.LineDensity => "Solo densità LPD/LPI",
                PhotoEngravingTestScope.Cleanup => "Solo pulizia gap",
                PhotoEngravingTestScope.Processing => "Solo elaborazione foto",
                _ => "Calibrazione completa"
            };
        }

        /// <summary>
        /// Each of these four predicates is true for Complete and for its own single scope only.
        /// Complete therefore builds all four sections, and every other scope builds exactly one.
        /// </summary>
        private static bool PhotoScopeIncludesExposure(PhotoEngravingTestScope scope)
        {
            return scope == PhotoEngravingTestScope.Complete || scope == PhotoEngravingTestScope.Exposure;
        }

        private static bool PhotoScopeIncludesLineDensity(PhotoEngravingTestScope scope)
        {
            return scope == PhotoEngravingTestScope.Complete || scope == PhotoEngravingTestScope.LineDensity;
        }

        private static bool PhotoScopeIncludesCleanup(PhotoEngravingTestScope scope)
        {
            return scope == PhotoEngravingTestScope.Complete || scope == PhotoEngravingTestScope.Cleanup;
        }

        private static bool PhotoScopeIncludesProcessing(PhotoEngravingTestScope scope)
        {
            return scope == PhotoEngravingTestScope.Complete || scope == PhotoEngravingTestScope.Processing;
        }

        /// <summary>
        /// Overwrites both the shared grid fields and the photo-specific fields with a starting
        /// recipe. Because Scope is reset to Exposure, the defaults produce only the power/speed
        /// section. With these values that section is 4 columns by 3 rows, giving 12 samples.
        /// Speeds are 1000, 1600 and 2200, and powers are 10, 18.33, 26.67 and 35.
        /// </summary>
        private void ApplyPhotoEngravingTestDefaults(LaserTestSettings settings)
        {
            settings.MinSpeed = 1000.0;
            settings.MaxSpeed = 2200.0;
            settings.MinPower = 10.0;
            settings.MaxPower = 35.0;
            settings.Columns = 4;
            settings.Rows = 3;
            settings.Width = 85.0;
            settings.Height = 70.0;
            settings.LabelSpeed = 1800.0;
            settings.LabelPower = 8.0;

            settings.IncludeOuterCut = true;
            settings.OuterCutSpeed = 300.0;
            settings.OuterCutPower = 80.0;
            settings.OuterCutPasses = 2;
            settings.OuterCutAirAssist = true;

            var photo = settings.PhotoEngraving;
            photo.Scope = PhotoEngravingTestScope.Exposure;
            photo.SampleSizeMm = 12.0;
            photo.ReferenceSpeed = 1500.0;
            photo.ReferencePower = 25.0;
            photo.BaseLpi = 127.0;
            photo.MinLpi = 80.0;
            photo.MaxLpi = 160.0;
            photo.LpiSteps = 5;
            photo.BaseMergeGapMm = 0.05;
            photo.MinMergeGapMm = 0.0;
            photo.MaxMergeGapMm = 0.12;
            photo.MergeGapSteps = 4;
            photo.MinSegmentMm = 0.03;
            photo.MinTonePowerPercent = 3.0;
            photo.ToneLevels = 16;
            photo.WhiteSkipPercent = 5.0;
            // Direction is stored as a string, and normalization recognises only the exact words
            // "Orizzontale" and "Verticale".
            photo.Direction = "Orizzontale";
            photo.EnableAirAssist = false;
        }

        /// <summary>
        /// Clamps every photo field into a fixed range, then repairs ordering between related
        /// fields. The clamps run before the swaps and the power cap, so swapped and capped values
        /// are already in range. For example, MinMergeGapMm 0.5 and MaxMergeGapMm 0.1 end up as 0.1
        /// and 0.5. MinSpeed, MaxSpeed, MinPower and MaxPower are not touched here.
        /// </summary>
        private static void NormalizePhotoEngravingTestSettings(LaserTestSettings settings)
        {
            var photo = settings.PhotoEngraving;
            photo.SampleSizeMm = Math.Clamp(photo.SampleSizeMm, 8.0, 35.0);
            photo.ReferenceSpeed = Math.Clamp(photo.ReferenceSpeed, 1.0, 20000.0);
            photo.ReferencePower = Math.Clamp(photo.ReferencePower, 1.0, 100.0);
            // The LPI ceiling comes from the shared FillIntervalRasterMaxLpi constant, so these
            // fields follow any change to the raster fill limit.
            photo.BaseLpi = Math.Clamp(photo.BaseLpi, 10.0, FillIntervalRasterMaxLpi);
            photo.MinLpi = Math.Clamp(photo.MinLpi, 10.0, FillIntervalRasterMaxLpi);
            photo.MaxLpi = Math.Clamp(photo.MaxLpi, 10.0, FillIntervalRasterMaxLpi);
            // The step counts stay between 3 and 10, so a density or gap sweep always has at least
            // three samples.
            photo.LpiSteps = Math.Clamp(photo.LpiSteps, 3, 10);
            photo.BaseMergeGapMm = Math.Clamp(photo.BaseMergeGapMm, 0.0, 2.0);
            photo.MinMergeGapMm = Math.Clamp(photo.MinMergeGapMm, 0.0, 2.0);
            photo.MaxMergeGapMm = Math.Clamp(photo.MaxMergeGapMm, 0.0, 2.0);
            photo.MergeGapSteps = Math.Clamp(photo.MergeGapSteps, 3, 10);
            photo.MinSegmentMm = Math.Clamp(photo.MinSegmentMm, 0.0, 2.0);
            photo.MinTonePowerPercent = Math.Clamp(photo.MinTonePowerPercent, 0.0, 100.0);
            photo.ToneLevels = Math.Clamp(photo.ToneLevels, 2, 32);
            photo.WhiteSkipPercent = Math.Clamp(photo.WhiteSkipPercent, 0.0, 80.0);
            // Any other value, including null or a mismatched spelling, becomes "Orizzontale".
            // Case is ignored only when matching "Verticale".
            photo.Direction = string.Equals(photo.Direction, "Verticale", StringComparison.OrdinalIgnoreCase)
                ? "Verticale"
                : "Orizzontale";
            if (photo.MaxLpi < photo.MinLpi)
                (photo.MinLpi, photo.MaxLpi) = (photo.MaxLpi, photo.MinLpi);
            if (photo.MaxMergeGapMm < photo.MinMergeGapMm)
                (photo.MinMergeGapMm, photo.MaxMergeGapMm) = (photo.MaxMergeGapMm, photo.MinMergeGapMm);
            // Applied after ReferencePower is clamped, so the tone floor never exceeds the
            // reference. For example, 30% with a 25% reference becomes 25%. This guarantees the
            // matching check in ValidatePhotoEngravingTestSettings passes.
            photo.MinTonePowerPercent = Math.Min(photo.MinTonePowerPercent, photo.ReferencePower);
            // Clamping to at least 2 also means the exposure-grid size check in
            // ValidatePhotoEngravingTestSettings cannot fail after normalization.
            settings.Columns = Math.Clamp(settings.Columns, 2, 8);
            settings.Rows = Math.Clamp(settings.Rows, 2, 8);
        }

        /// <summary>
        /// Returns evenly spaced values that include both ends. For example, min 80, max 160, count
        /// 5 gives 80, 100, 120, 140 and 160 for indices 0 to 4. A count of 0 or 1 returns min,
        /// which avoids dividing by zero. The index is not range-checked.
        /// </summary>
        private static double InterpolatePhotoTest(double min, double max, int count, int index)
        {
            if (count <= 1)
                return min;
            return min + (max - min) * index / Math.Max(1.0, count - 1.0);
        }

        /// <summary>
        /// Emits up to four sections in a fixed order: exposure, LPI density, cleanup and
        /// processing. Each is included only if the scope allows it. Every sample starts from the
        /// reference and base values and varies just the parameter its section tests.
        /// </summary>
        private List<PhotoTestSectionDefinition> BuildPhotoTestSections(LaserTestSettings settings)
        {
            var photo = settings.PhotoEngraving;
            var sections = new List<PhotoTestSectionDefinition>();

            if (PhotoScopeIncludesExposure(photo.Scope))
            {
                var exposureSamples = new List<PhotoTestSampleDefinition>();
                // Samples are added row by row. Rows step through speed from MinSpeed to MaxSpeed,
                // and columns step through power, so the list order matches the printed grid.
                for (int row = 0; row < settings.Rows; row++)
                {
                    double speed = InterpolatePhotoTest(settings.MinSpeed, settings.MaxSpeed, settings.Rows, row);
                    for (int column = 0; column < settings.Columns; column++)
                    {
                        double power = InterpolatePhotoTest(settings.MinPower, settings.MaxPower, settings.Columns, column);
                        // The label rounds power and the speed converted to the current display
                        // unit. Settings keep speed in their own unit, and only the label is
                        // converted.
                        exposureSamples.Add(new PhotoTestSampleDefinition(
                            $"P{Math.Round(power)} V{Math.Round(LaserSpeedUnits.ToDisplayUnit(speed, CurrentSpeedUnitMode))}",
                            "Esposizione foto: potenza max " + Fmt(power) + "%, velocità " + FormatSpeedForCurrentUnit(speed),
                            PhotoTestTargetKind.Tone,
                            speed,
                            power,
                            photo.BaseLpi,
                            photo.BaseMergeGapMm,
                            photo.MinSegmentMm,
                            Math.Min(photo.MinTonePowerPercent, power),
                            photo.ToneLevels,
                            photo.WhiteSkipPercent,
                            "Scala grigi (potenza variabile)",
                            photo.Direction,
                            true));
                    }
                }
                // The tone floor passed for each exposure sample is capped at that column's power.
                // With a 12% floor and a 10% column, for example, the floor becomes 10% so it
                // never exceeds the maximum.
                sections.Add(new PhotoTestSectionDefinition("1  POTENZA / VELOCITA", exposureSamples));
            }

            if (PhotoScopeIncludesLineDensity(photo.Scope))
            {
                var lpiSamples = new List<PhotoTestSampleDefinition>();
                for (int i = 0; i < photo.LpiSteps; i++)
                {
                    // With the default range of 80 to 160 LPI in 5 steps, the samples are 80, 100,
                    // 120, 140 and 160 LPI.
                    double lpi = InterpolatePhotoTest(photo.MinLpi, photo.MaxLpi, photo.LpiSteps, i);
                    // The line interval is the millimetres-per-inch constant divided by LPI.
                    // Math.Max keeps the divisor at least 1 for settings that were not normalized.
                    double interval = SvgMillimetresPerInch / Math.Max(1.0, lpi);
                    lpiSamples.Add(new PhotoTestSampleDefinition(
                        $"{Math.Round(lpi)} LPI",
                        $"Densità {Fmt(lpi)} LPI · intervallo {interval.ToString("0.000", CultureInfo.InvariantCulture)} mm",
                        PhotoTestTargetKind.Tone,
                        photo.ReferenceSpeed,
                        photo.ReferencePower,
                        lpi,
                        photo.BaseMergeGapMm,
                        photo.MinSegmentMm,
                        Math.Min(photo.MinTonePowerPercent, photo.ReferencePower),
                        photo.ToneLevels,
                        photo.WhiteSkipPercent,
                        "Scala grigi (potenza variabile)",
                        photo.Direction,
                        true));
                }
                sections.Add(new PhotoTestSectionDefinition("2  DENSITA LPI", lpiSamples));
            }

            if (PhotoScopeIncludesCleanup(photo.Scope))
            {
                var cleanupSamples = new List<PhotoTestSampleDefinition>();
                for (int i = 0; i < photo.MergeGapSteps; i++)
                {
                    // The defaults of 0 to 0.12 mm in 4 steps give gaps of 0, 0.04, 0.08 and 0.12
                    // mm. These Detail samples use 2 tone levels, no white skip, the B/W threshold
                    // algorithm and a tone floor equal to the reference power, so only merging
                    // varies.
                    double gap = InterpolatePhotoTest(photo.MinMergeGapMm, photo.MaxMergeGapMm, photo.MergeGapSteps, i);
                    cleanupSamples.Add(new PhotoTestSampleDefinition(
                        "G " + gap.ToString("0.00", CultureInfo.InvariantCulture),
                        $"Pulizia raster: unisci gap {Fmt(gap)} mm · min segmento {Fmt(photo.MinSegmentMm)} mm",
                        PhotoTestTargetKind.Detail,
                        photo.ReferenceSpeed,
                        photo.ReferencePower,
                        photo.BaseLpi,
                        gap,
                        photo.MinSegmentMm,
                        photo.ReferencePower,
                        2,
                        0.0,
                        "Soglia B/N",
                        photo.Direction,
                        true));
                }
                // The floor of 0.01 keeps the multiples from all collapsing to zero when
                // MinSegmentMm is 0. The default of 0.03 gives 0, 0.015, 0.03, 0.06 and 0.12.
                // After clamping to 2 mm and rounding, Distinct drops repeats. A base of 1.0, for
                // example, gives 0, 0.5, 1 and 2, because both 2.0 and 4.0 clamp to 2.
                double baseSegment = Math.Max(0.01, photo.MinSegmentMm);
                var segmentValues = new[]
                {
                    0.0,
                    baseSegment * 0.5,
                    baseSegment,
                    baseSegment * 2.0,
                    baseSegment * 4.0
                }
                .Select(value => Math.Clamp(value, 0.0, 2.0))
                .Select(value => Math.Round(value, 3))
                .Distinct();
                // These samples vary the minimum segment while keeping the base merge gap, which
                // is the opposite of the gap loop above.
                foreach (double segment in segmentValues)
                {
                    cleanupSamples.Add(new PhotoTestSampleDefinition(
                        "S " + segment.ToString("0.000", CultureInfo.InvariantCulture),
                        $"Pulizia raster: min segmento {Fmt(segment)} mm · unisci gap {Fmt(photo.BaseMergeGapMm)} mm",
                        PhotoTestTargetKind.Detail,
                        photo.ReferenceSpeed,
                        photo.ReferencePower,
                        photo.BaseLpi,
                        photo.BaseMergeGapMm,
                        segment,
                        photo.ReferencePower,
                        2,
                        0.0,
                        "Soglia B/N",
                        photo.Direction,
                        true));
                }
                sections.Add(new PhotoTestSectionDefinition("3  GAP / DETTAGLI", cleanupSamples));
            }

            if (PhotoScopeIncludesProcessing(photo.Scope))
            {
                var processingSamples = new List<PhotoTestSampleDefinition>();
                // The algorithm string is matched exactly below. Only the grayscale entry gets the
                // capped tone floor, while the dithering entries receive the reference power as
                // their floor.
                var algorithms = new[]
                {
                    ("GRIGI", "Scala grigi (potenza variabile)"),
                    ("FLOYD", "Dithering Floyd-Steinberg"),
                    ("JARVIS", "Dithering Jarvis"),
                    ("STUCKI", "Dithering Stucki"),
                    ("ATKIN", "Dithering Atkinson"),
                };
                foreach ((string label, string algorithm) in algorithms)
                {
                    processingSamples.Add(new PhotoTestSampleDefinition(
                        label,
                        "Algoritmo " + algorithm,
                        PhotoTestTargetKind.Tone,
                        photo.ReferenceSpeed,
                        photo.ReferencePower,
                        photo.BaseLpi,
                        photo.BaseMergeGapMm,
                        photo.MinSegmentMm,
                        string.Equals(algorithm, "Scala grigi (potenza variabile)", StringComparison.Ordinal)
                            ? Math.Min(photo.MinTonePowerPercent, photo.ReferencePower)
                            : photo.ReferencePower,
                        photo.ToneLevels,
                        photo.WhiteSkipPercent,
                        algorithm,
                        photo.Direction,
                        true));
                }
                // These fixed level counts ignore photo.ToneLevels, so this sweep is the same
                // whatever level count the user configured.
                foreach (int levels in new[] { 4, 8, 16, 32 })
                {
                    processingSamples.Add(new PhotoTestSampleDefinition(
                        $"LIV {levels}",
                        $"Scala grigi con {levels} livelli di potenza",
                        PhotoTestTargetKind.Tone,
                        photo.ReferenceSpeed,
                        photo.ReferencePower,
                        photo.BaseLpi,
                        photo.BaseMergeGapMm,
                        photo.MinSegmentMm,
                        Math.Min(photo.MinTonePowerPercent, photo.ReferencePower),
                        levels,
                        photo.WhiteSkipPercent,
                        "Scala grigi (potenza variabile)",
                        photo.Direction,
                        true));
                }
                // The white-skip sweep uses fixed percentages, and each sample overrides only
                // WhiteSkipPercent.
                foreach (double white in new[] { 0.0, 4.0, 8.0, 12.0 })
                {
                    processingSamples.Add(new PhotoTestSampleDefinition(
                        $"BIAN {Math.Round(white)}",
                        "Ignora bianco " + Fmt(white) + "%",
                        PhotoTestTargetKind.Tone,
                        photo.ReferenceSpeed,
                        photo.ReferencePower,
                        photo.BaseLpi,
                        photo.BaseMergeGapMm,
                        photo.MinSegmentMm,
                        Math.Min(photo.MinTonePowerPercent, photo.ReferencePower),
                        photo.ToneLevels,
                        white,
                        "Scala grigi (potenza variabile)",
                        photo.Direction,
                        true));
                }
                // The gamma samples pass extra trailing constructor arguments 0.0 and 1.0 ahead of
                // the gamma value. The contrast samples below pass 0.0 and then the contrast.
                foreach (double gamma in new[] { 0.7, 0.85, 1.0, 1.15, 1.3 })
                {
                    processingSamples.Add(new PhotoTestSampleDefinition(
                        "GAM " + gamma.ToString("0.00", CultureInfo.InvariantCulture),
                        "Risposta tonale con gamma " + gamma.ToString("0.00", CultureInfo.InvariantCulture),
                        PhotoTestTargetKind.Tone,
                        photo.ReferenceSpeed,
                        photo.ReferencePower,
                        photo.BaseLpi,
                        photo.BaseMergeGapMm,
                        photo.MinSegmentMm,
                        Math.Min(photo.MinTonePowerPercent, photo.ReferencePower),
                        photo.ToneLevels,
                        photo.WhiteSkipPercent,
                        "Scala grigi (potenza variabile)",
                        photo.Direction,
                        true,
                        0.0,
                        1.0,
                        gamma));
                }
                foreach (double contrast in new[] { 0.8, 1.0, 1.2 })
                {
                    processingSamples.Add(new PhotoTestSampleDefinition(
                        "CON " + contrast.ToString("0.00", CultureInfo.InvariantCulture),
                        "Contrasto raster " + contrast.ToString("0.00", CultureInfo.InvariantCulture),
                        PhotoTestTargetKind.Tone,
                        photo.ReferenceSpeed,
                        photo.ReferencePower,
                        photo.BaseLpi,
                        photo.BaseMergeGapMm,
                        photo.MinSegmentMm,
                        Math.Min(photo.MinTonePowerPercent, photo.ReferencePower),
                        photo.ToneLevels,
                        photo.WhiteSkipPercent,
                        "Scala grigi (potenza variabile)",
                        photo.Direction,
                        true,
                        0.0,
                        contrast));
                }
                // Builds candidate tone floors, clamps them to the reference power, rounds them to
                // one decimal, drops duplicates and sorts them. With a 25% reference and a 3%
                // floor, the candidates 0, 3, 1.25, 2.5 and 3.75 round to-even to 0, 3, 1.2, 2.5
                // and 3.8. The sweep then runs 0, 1.2, 2.5, 3 and 3.8.
                var minPowerSamples = new[]
                {
                    0.0,
                    photo.MinTonePowerPercent,
                    photo.ReferencePower * 0.05,
                    photo.ReferencePower * 0.10,
                    photo.ReferencePower * 0.15
                }
                .Select(value => Math.Clamp(value, 0.0, photo.ReferencePower))
                .Select(value => Math.Round(value, 1))
                .Distinct()
                .OrderBy(value => value);
                foreach (double minimum in minPowerSamples)
                {
                    processingSamples.Add(new PhotoTestSampleDefinition(
                        "PMIN " + minimum.ToString("0.#", CultureInfo.InvariantCulture),
                        "Potenza minima dei toni " + Fmt(minimum) + "%",
                        PhotoTestTargetKind.Tone,
                        photo.ReferenceSpeed,
                        photo.ReferencePower,
                        photo.BaseLpi,
                        photo.BaseMergeGapMm,
                        photo.MinSegmentMm,
                        minimum,
                        photo.ToneLevels,
                        photo.WhiteSkipPercent,
                        "Scala grigi (potenza variabile)",
                        photo.Direction,
                        true));
                }
                // The two direction samples hard-code horizontal and vertical scanning, ignoring
                // photo.Direction, so both can be compared side by side.
                processingSamples.Add(new PhotoTestSampleDefinition(
                    "ORIZ",
                    "Scansione orizzontale",
                    PhotoTestTargetKind.Tone,
                    photo.ReferenceSpeed,
                    photo.ReferencePower,
                    photo.BaseLpi,
                    photo.BaseMergeGapMm,
                    photo.MinSegmentMm,
                    Math.Min(photo.MinTonePowerPercent, photo.ReferencePower),
                    photo.ToneLevels,
                    photo.WhiteSkipPercent,
                    "Scala grigi (potenza variabile)",
                    "Orizzontale",
                    true));
                processingSamples.Add(new PhotoTestSampleDefinition(
                    "VERT",
                    "Scansione verticale",
                    PhotoTestTargetKind.Tone,
                    photo.ReferenceSpeed,
                    photo.ReferencePower,
                    photo.BaseLpi,
                    photo.BaseMergeGapMm,
                    photo.MinSegmentMm,
                    Math.Min(photo.MinTonePowerPercent, photo.ReferencePower),
                    photo.ToneLevels,
                    photo.WhiteSkipPercent,
                    "Scala grigi (potenza variabile)",
                    "Verticale",
                    true));
                // The processing section holds 5 + 4 + 4 + 5 + 3 samples, plus at most 5 tone
                // floors, plus 2 directions, for at most 28. With default values and Complete
                // scope, the total is 12 + 5 + 9 + 28 = 54 samples.
                sections.Add(new PhotoTestSectionDefinition("4  ALGORITMO / TONI", processingSamples));
            }

            return sections;
        }

        /// <summary>
        /// Lays every section out as a grid of ColumnsPerRow cells in millimetres, using fixed
        /// spacing constants. Width is the larger of the grid and the estimated title widths, and
        /// the grid is centred inside it. Height adds a title block per section and a row block per
        /// wrapped row. With 4 columns of 12 mm samples, the grid is 4×12 + 3×3 = 57 mm wide. A
        /// 12-sample section then adds 7.5 + 3×19 + 7 = 71.5 mm.
        /// </summary>
        private PhotoEngravingTestLayout CalculatePhotoEngravingTestLayout(LaserTestSettings settings)
        {
            var sections = BuildPhotoTestSections(settings);
            var photo = settings.PhotoEngraving;
            // Columns are clamped again here so the layout stays valid for settings that were not
            // normalized. Every section wraps at this count, not only the exposure grid.
            int columns = Math.Clamp(settings.Columns, 2, 8);
            double sample = photo.SampleSizeMm;
            double gap = 3.0;
            double margin = 5.0;
            double titleHeight = 10.0;
            double sectionTitleHeight = 7.5;
            double sampleLabelHeight = 4.0;
            double sectionGap = 7.0;
            double gridWidth = columns * sample + Math.Max(0, columns - 1) * gap;
            double titleWidth = EstimatePowerSpeedSingleLineTextWidth("TEST INCISIONE FOTO", 4.4);
            double maxSectionTitleWidth = sections.Count == 0
                ? 0.0
                : sections.Max(section => EstimatePowerSpeedSingleLineTextWidth(section.Title, 3.2));
            double contentWidth = Math.Max(gridWidth, Math.Max(titleWidth, maxSectionTitleWidth));
            double originX = margin + Math.Max(0.0, (contentWidth - gridWidth) / 2.0);
            double height = margin + titleHeight;
            foreach (var section in sections)
            {
                // A section with no samples still reserves one row, so its title never overlaps
                // the next section.
                int rowCount = Math.Max(1, (int)Math.Ceiling(section.Samples.Count / (double)columns));
                height += sectionTitleHeight;
                height += rowCount * (sample + sampleLabelHeight + gap);
                height += sectionGap;
            }
            height += margin;

            return new PhotoEngravingTestLayout
            {
                TotalWidth = margin * 2.0 + contentWidth,
                TotalHeight = height,
                SampleSize = sample,
                Gap = gap,
                Margin = margin,
                TitleHeight = titleHeight,
                SectionTitleHeight = sectionTitleHeight,
                SampleLabelHeight = sampleLabelHeight,
                SectionGap = sectionGap,
                GridX = originX,
                ColumnsPerRow = columns
            };
        }

        /// <summary>
        /// Builds a one-line description of the chart: scope, sample count, footprint in
        /// millimetres, reference exposure, base LPI with its line interval, merge gap, tone levels
        /// and white skip. The sections are built twice, once inside the layout call and once here
        /// for the count.
        /// </summary>
        private string BuildPhotoEngravingTestSummary(LaserTestSettings settings)
        {
            var photo = settings.PhotoEngraving;
            var layout = CalculatePhotoEngravingTestLayout(settings);
            int totalSamples = BuildPhotoTestSections(settings).Sum(section => section.Samples.Count);
            string lpiInterval = (SvgMillimetresPerInch / Math.Max(1.0, photo.BaseLpi))
                .ToString("0.000", CultureInfo.InvariantCulture);
            return "Incisione foto · " + GetPhotoEngravingTestScopeLabel(photo.Scope) + " · " + totalSamples.ToString() + " campioni · " +
                   "ingombro " + Fmt(layout.TotalWidth) + " x " + Fmt(layout.TotalHeight) + " mm · " +
                   "riferimento " + Fmt(photo.ReferencePower) + "% / " + FormatSpeedForCurrentUnit(photo.ReferenceSpeed) + " · " +
                   Fmt(photo.BaseLpi) + " LPI (" + lpiInterval + " mm) · " +
                   "gap " + Fmt(photo.BaseMergeGapMm) + " mm · livelli " + photo.ToneLevels.ToString() + " · " +
                   "bianco " + Fmt(photo.WhiteSkipPercent) + "%.";
        }

        /// <summary>
        /// Returns the first failing rule as a user message, or null when the settings are
        /// acceptable. The checks run in order: grid size for exposure, tone floor against the
        /// reference, then a cap of 80 total samples. With defaults and Complete scope the total is
        /// 54, so only larger step counts or grids trip the cap.
        /// </summary>
        private string ValidatePhotoEngravingTestSettings(LaserTestSettings settings)
        {
            var photo = settings.PhotoEngraving;
            if (PhotoScopeIncludesExposure(photo.Scope) && (settings.Columns < 2 || settings.Rows < 2))
                return "Per il test fotografico P/V servono almeno 2 colonne e 2 righe.";
            if (photo.MinTonePowerPercent > photo.ReferencePower)
                return "La potenza minima dei toni non può superare la potenza di riferimento.";
            int totalSamples = BuildPhotoTestSections(settings).Sum(section => section.Samples.Count);
            if (totalSamples > 80)
                return "Il test fotografico supera 80 campioni. Per iniziare usa la sezione 1 (potenza/velocità) con i valori consigliati, poi esegui le altre sezioni una alla volta.";
            return null;
        }

        /// <summary>
        /// Draws a scaled sketch of the layout on a WPF canvas. Scale is preview pixels per
        /// millimetre, taken from the available width. The cursor advances by the same title, row
        /// and gap amounts as CalculatePhotoEngravingTestLayout, so the sketch matches the computed
        /// footprint.
        /// </summary>
        private void DrawPhotoEngravingTestPreview(Canvas canvas, double x, double y,
                                                   double width, double height, LaserTestSettings settings)
        {
            var layout = CalculatePhotoEngravingTestLayout(settings);
            var sections = BuildPhotoTestSections(settings);
            double scale = width / Math.Max(1.0, layout.TotalWidth);
            double cursor = y + layout.Margin * scale;
            AddPreviewText(canvas, "TEST INCISIONE FOTO", x + layout.GridX * scale, cursor, 12.0, FontWeights.SemiBold);
            cursor += layout.TitleHeight * scale;
            foreach (var section in sections)
            {
                AddPreviewText(canvas, section.Title, x + layout.GridX * scale, cursor, 8.5, FontWeights.SemiBold);
                cursor += layout.SectionTitleHeight * scale;
                for (int index = 0; index < section.Samples.Count; index++)
                {
                    // Samples wrap row-major, so index 5 with 4 columns lands on row 1, column 1.
                    int row = index / layout.ColumnsPerRow;
                    int column = index % layout.ColumnsPerRow;
                    double cellX = x + layout.GridX * scale + column * (layout.SampleSize + layout.Gap) * scale;
                    double cellY = cursor + row * (layout.SampleSize + layout.SampleLabelHeight + layout.Gap) * scale;
                    double sizePixels = layout.SampleSize * scale;
                    // Each cell shows the same light-to-dark horizontal gradient as a placeholder
                    // swatch, not a render of that sample's settings.
                    var rect = new System.Windows.Shapes.Rectangle
                    {
                        Width = sizePixels,
                        Height = sizePixels,
                        Stroke = _laserTestPreviewEngraveBrush,
                        StrokeThickness = 0.8,
                        Fill = new LinearGradientBrush(
                            Color.FromRgb(245, 245, 245),
                            Color.FromRgb(22, 22, 22),
                            new WpfPoint(0.0, 0.5),
                            new WpfPoint(1.0, 0.5))
                    };
                    Canvas.SetLeft(rect, cellX);
                    Canvas.SetTop(rect, cellY);
                    canvas.Children.Add(rect);
                    string label = section.Samples[index].Label;
                    // The label font grows with the scale but is clamped to 6.5–9 so labels stay
                    // readable in small previews and compact in large ones.
                    AddPreviewText(canvas, label, cellX, cellY + sizePixels + 1.0, Math.Clamp(3.0 * scale, 6.5, 9.0), FontWeights.Normal);
                }
                // This must use the same row-count formula as the layout, or sections in the
                // preview would drift from the computed height.
                int rowCount = Math.Max(1, (int)Math.Ceiling(section.Samples.Count / (double)layout.ColumnsPerRow));
                cursor += rowCount * (layout.SampleSize + layout.SampleLabelHeight + layout.Gap) * scale;
                cursor += layout.SectionGap * scale;
            }
        }

        /// <summary>
        /// Pairs a section heading with its samples in print order. The layout, preview and summary
        /// read them in that order.
        /// </summary>
        private sealed record PhotoTestSectionDefinition(string Title, List<PhotoTestSampleDefinition> Samples);
    }
}
