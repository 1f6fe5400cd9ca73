/*
 * Sets up a laser power/speed test sheet. It turns the three lowest-ordered workspace layers into
 * sample, label and contour layers, works out a layout in which cell size and text sizes depend on
 * each other, builds uppercase information lines, and produces the workspace items for the sheet.
 * BuildMatrixLaserTestItems draws on the others: it takes the layer IDs from a
 * LaserPowerSpeedLayerSet, the positions from CalculatePowerSpeedTestLayout and the text from
 * BuildPowerSpeedTestInformationLines. The information lines are built twice, once for the layout
 * and once for drawing, so both calls must see the same settings. Tests of any other kind skip the
 * layout and get a fixed-margin guide grid with hatch lines. Shared state read or changed here
 * includes _workspaceLayers, _workspaceItems, _appConfig and the canvas children.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Mitania
{
    public partial class MainWindow
    {
        /// <summary>
        /// Result of CalculatePowerSpeedTestLayout. Every position is measured from the sheet's
        /// top-left origin, in the same units as settings.Width, Height and SampleCellSizeMm.
        /// </summary>
        public sealed class PowerSpeedTestLayout
        {
            /// <summary>
            /// Can exceed settings.Width when the title or information lines need more room. In
            /// SingleCell mode it is derived from the cells.
            /// </summary>
            public double TotalWidth { get; init; }
            public double TotalHeight { get; init; }
            /// <summary>
            /// Side of each square cell. It is never below 4, and in SingleCell mode it starts from
            /// the requested size clamped to 4–60.
            /// </summary>
            public double CellSize { get; init; }
            public double Gap { get; init; }
            public double Margin { get; init; }
            /// <summary>
            /// Width reserved left of the grid: the widest speed label at AxisLabelHeight plus one
            /// section gap.
            /// </summary>
            public double LabelLeft { get; init; }
            /// <summary>
            /// Height reserved above the grid: title, optional information block and power labels,
            /// each followed by a section gap.
            /// </summary>
            public double LabelTop { get; init; }
            /// <summary>
            /// Always 1 in the metrics computed by CalculatePowerSpeedTestLayout.
            /// </summary>
            public double OuterInset { get; init; }
            /// <summary>
            /// Includes half of any spare horizontal space, so the grid is centred in the area left
            /// after the margins. GridY does the same vertically.
            /// </summary>
            public double GridX { get; init; }
            public double GridY { get; init; }
            public double TitleY { get; init; }
            /// <summary>
            /// InfoY sits one section gap below the title. PowerLabelY additionally skips the
            /// information block and its gap when there are information lines.
            /// </summary>
            public double InfoY { get; init; }
            public double PowerLabelY { get; init; }
            public double TitleHeight { get; init; }
            public double AxisLabelHeight { get; init; }
            public double InfoLineHeight { get; init; }
            public double InfoLineGap { get; init; }
        }

        /// <summary>
        /// IDs of the layers the test items are assigned to. OuterCutLayerId is left null when no
        /// outer cut is requested, and BuildMatrixLaserTestItems then emits no contour rectangle.
        /// </summary>
        private sealed class LaserPowerSpeedLayerSet
        {
            public string? SampleLayerId { get; init; }

            public string? LabelLayerId { get; init; }

            public string? OuterCutLayerId { get; init; }
        }

        /// <summary>
        /// Reuses the first three layers by Order and overwrites their name, colour, operation,
        /// power, speed, passes and fill settings with test values. Whatever settings those layers
        /// held before are replaced. The returned set carries their IDs.
        /// </summary>
        private LaserPowerSpeedLayerSet CreateLaserPowerSpeedTestLayers(LaserTestSettings settings)
        {
            // Even after this call, fewer than three layers may exist, so the count is checked
            // again below.
            EnsureDefaultWorkspaceLayers();

            List<WorkspaceLayer> testLayers = _workspaceLayers
                .OrderBy(layer => layer.Order)
                .Take(3)
                .ToList();

            // Tops the list up with default Cut, Engrave and Guide layers, in that order. A
            // default whose ID is already present is skipped, and the loop stops as soon as three
            // layers exist.
            if (testLayers.Count < 3)
            {
                foreach (OperationKind operation in new[]
                         {
                             OperationKind.Cut,
                             OperationKind.Engrave,
                             OperationKind.Guide
                         })
                {
                    if (_workspaceLayers.Count >= 3)
                        break;

                    string defaultLayerId = GetDefaultLayerIdForOperation(operation);
                    if (_workspaceLayers.Any(layer =>
                            string.Equals(layer.Id, defaultLayerId, StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    // The new layer gets the current count as its order index, placing it after
                    // the existing ones.
                    _workspaceLayers.Add(CreateDefaultLayer(operation, _workspaceLayers.Count));
                }

                // Orders are normalised before the three lowest are selected again, so the freshly
                // added layers are ranked consistently.
                NormalizeLayerOrders();
                testLayers = _workspaceLayers
                    .OrderBy(layer => layer.Order)
                    .Take(3)
                    .ToList();
            }

            // Fill mode engraves the samples; any other mode cuts them.
            bool engraveFill = settings.PowerSpeedMode == PowerSpeedTestMode.EngraveFill;
            WorkspaceLayer sampleLayer = testLayers[0];
            WorkspaceLayer labelLayer = testLayers[1];
            WorkspaceLayer outerCutLayer = testLayers[2];
            // On CO2 machines all three layers take the machine's default laser mode, after
            // normalisation, instead of keeping their own.
            if (IsCurrentMachineCo2)
            {
                string machineLaserMode = NormalizeLayerLaserMode(
                    _appConfig.Machine.DefaultLaserMode);
                sampleLayer.LaserMode = machineLaserMode;
                labelLayer.LaserMode = machineLaserMode;
                outerCutLayer.LaserMode = machineLaserMode;
            }

            sampleLayer.Name = engraveFill
                ? "Test P/V - Campioni riempimento"
                : "Test P/V - Campioni taglio";
            sampleLayer.Color = engraveFill ? "#FF8B5CF6" : "#FFFF7A1A";
            sampleLayer.IsVisible = true;
            sampleLayer.IsLocked = false;
            sampleLayer.IsOutputEnabled = true;
            sampleLayer.Operation = engraveFill ? OperationKind.Engrave : OperationKind.Cut;
            // The layer carries only the minimum power and speed. Each sample item overrides both
            // with its own interpolated values.
            sampleLayer.PowerPercent = settings.MinPower;
            sampleLayer.WorkSpeed = settings.MinSpeed;
            sampleLayer.Passes = settings.SamplePasses;
            // Air assist on samples is only possible in cut mode. In fill mode it is forced off
            // whatever SampleAirAssist says, and the information line reports it the same way.
            sampleLayer.EnableAirAssist = !engraveFill && settings.SampleAirAssist;
            sampleLayer.KerfOffset = 0d;
            sampleLayer.FillSpacing = settings.FillSpacingMm;
            sampleLayer.FillAngleDegrees = 0d;
            sampleLayer.FillCrossHatch = false;

            labelLayer.Name = "Test P/V - Etichette";
            labelLayer.Color = "#FF06B6D4";
            labelLayer.IsVisible = true;
            labelLayer.IsLocked = false;
            labelLayer.IsOutputEnabled = true;
            labelLayer.Operation = OperationKind.Engrave;
            labelLayer.PowerPercent = settings.LabelPower;
            labelLayer.WorkSpeed = settings.LabelSpeed;
            labelLayer.Passes = 1;
            labelLayer.EnableAirAssist = false;
            labelLayer.KerfOffset = 0d;
            labelLayer.FillSpacing = 0.2d;
            labelLayer.FillAngleDegrees = 0d;
            labelLayer.FillCrossHatch = false;

            // Stays null unless the outer cut is enabled. The third layer is still reconfigured
            // either way, as a contour cut or as a low-power guide layer.
            string? returnedOuterCutLayerId = null;
            if (settings.IncludeOuterCut)
            {
                outerCutLayer.Name = "Test P/V - Contorno esterno";
                outerCutLayer.Color = "#FFEF4444";
                outerCutLayer.IsVisible = true;
                outerCutLayer.IsLocked = false;
                outerCutLayer.IsOutputEnabled = true;
                outerCutLayer.Operation = OperationKind.Cut;
                outerCutLayer.PowerPercent = settings.OuterCutPower;
                outerCutLayer.WorkSpeed = settings.OuterCutSpeed;
                outerCutLayer.Passes = settings.OuterCutPasses;
                outerCutLayer.EnableAirAssist = settings.OuterCutAirAssist;
                outerCutLayer.KerfOffset = 0d;
                outerCutLayer.FillSpacing = 0.2d;
                outerCutLayer.FillAngleDegrees = 0d;
                outerCutLayer.FillCrossHatch = false;
                returnedOuterCutLayerId = outerCutLayer.Id;
            }
            else
            {
                // Without an outer cut the third layer becomes a guide layer at a fixed 10% power
                // and speed 1800, with output enabled.
                outerCutLayer.Name = "Segno / guida";
                outerCutLayer.Color = ColorToHex(GetOperationColor(OperationKind.Guide));
                outerCutLayer.IsVisible = true;
                outerCutLayer.IsLocked = false;
                outerCutLayer.IsOutputEnabled = true;
                outerCutLayer.Operation = OperationKind.Guide;
                outerCutLayer.PowerPercent = 10d;
                outerCutLayer.WorkSpeed = 1800d;
                outerCutLayer.Passes = 1;
                outerCutLayer.EnableAirAssist = false;
                outerCutLayer.KerfOffset = 0d;
                outerCutLayer.FillSpacing = 0.2d;
                outerCutLayer.FillAngleDegrees = 0d;
                outerCutLayer.FillCrossHatch = false;
            }

            // Orders are normalised again after all edits, before the IDs are returned.
            NormalizeLayerOrders();
            return new LaserPowerSpeedLayerSet
            {
                SampleLayerId = sampleLayer.Id,
                LabelLayerId = labelLayer.Id,
                OuterCutLayerId = returnedOuterCutLayerId
            };
        }

        /// <summary>
        /// Cell size and text sizes depend on each other: text metrics scale with the cell, and the
        /// margins they produce shrink the space left for cells. The method therefore iterates
        /// towards a fixed point, then computes the final positions from metrics taken at the cell
        /// size actually used.
        /// </summary>
        private PowerSpeedTestLayout? CalculatePowerSpeedTestLayout(LaserTestSettings settings)
        {
            // Clamped to at least 1 so the divisions below never divide by zero.
            // BuildMatrixLaserTestItems itself loops over the unclamped counts.
            int columns = Math.Max(1, settings.Columns);
            int rows = Math.Max(1, settings.Rows);
            // Built with the same format and interpolation as the labels BuildMatrixLaserTestItems
            // draws, so the width estimates match the printed text.
            string[] powerLabels = Enumerable.Range(0, columns)
                .Select(i => $"P{Math.Round(InterpolateLaserTest(settings.MinPower, settings.MaxPower, columns, i))}")
                .ToArray();
            string[] speedLabels = Enumerable.Range(0, rows)
                .Select(i => $"V{Math.Round(LaserSpeedUnits.ToDisplayUnit(
                    InterpolateLaserTest(settings.MinSpeed, settings.MaxSpeed, rows, i),
                    CurrentSpeedUnitMode))}")
                .ToArray();
            // Widths are estimated at a text height of 1 and later multiplied by the real height.
            // The 0.1 floor keeps the division that caps the axis label height finite.
            double widestPowerAtUnitHeight = Math.Max(
                0.1d,
                powerLabels.Max(label => EstimatePowerSpeedSingleLineTextWidth(label, 1d)));
            double widestSpeedAtUnitHeight = Math.Max(
                0.1d,
                speedLabels.Max(label => EstimatePowerSpeedSingleLineTextWidth(label, 1d)));
            // The space reserved for information depends on this list. BuildMatrixLaserTestItems
            // rebuilds it with the same settings when drawing.
            IReadOnlyList<string> informationLines = BuildPowerSpeedTestInformationLines(settings);
            // Starting cell size. SingleCell clamps the requested size to 4–60. Otherwise the cell
            // is the largest square the raw sheet allows, ignoring margins: Width 100, Height 60,
            // 5 columns and 4 rows give min(20, 15) = 15. The iteration then corrects for the
            // margins.
            double cellSize = settings.PowerSpeedSizing == PowerSpeedSizingMode.SingleCell
                ? Math.Clamp(settings.SampleCellSizeMm, 4d, 60d)
                : Math.Max(4d, Math.Min(settings.Width / columns, settings.Height / rows));
            double totalWidth = settings.Width;
            double totalHeight = settings.Height;

            // Text sizes follow the cell: a power label must fit the width of one cell, a speed
            // label sits in the left margin, and the title and information lines sit above the
            // power labels.
            (double EdgeLabelInset, double Margin, double Gap, double SectionGap, double TitleHeight,
                double AxisLabelHeight, double PhysicalLineHeight, double InformationGap,
                double InformationBlockHeight, double LeftMargin, double TopMargin) CalculatePowerSpeedTextMetrics(double size)
            {
                double gap = Math.Clamp(size * 0.15d, 0.5d, 3d);
                double margin = Math.Clamp(size * 0.1d, 1d, 3d);
                double sectionGap = Math.Max(1d, gap);
                // Also capped so the widest power label fills at most 90% of a cell. With size 10
                // and a widest unit-height label of 2.5 the cap is 3.6, so the height stays at
                // min(3, 3.6) = 3.
                double axisLabelHeight = Math.Min(Math.Clamp(size * 0.3d, 1.5d, 6d), size * 0.9d / widestPowerAtUnitHeight);
                double titleHeight = Math.Clamp(size * 0.45d, 3d, 8d);
                double lineHeight = Math.Clamp(size * 0.25d, 2d, 4d);
                double informationGap = lineHeight * 0.35d;
                // n lines take n line heights plus n−1 gaps. With no lines the block and its
                // following section gap vanish.
                double informationBlockHeight = informationLines.Count == 0
                    ? 0d
                    : informationLines.Count * lineHeight + (informationLines.Count - 1) * informationGap;
                double leftMargin = widestSpeedAtUnitHeight * axisLabelHeight + sectionGap;
                // Stacks title, gap, optional information block and gap, power label row and a
                // final gap before the grid.
                double topMargin = titleHeight + sectionGap
                    + (informationLines.Count > 0 ? informationBlockHeight + sectionGap : 0d)
                    + axisLabelHeight + sectionGap;
                return (1d, margin, gap, sectionGap, titleHeight, axisLabelHeight, lineHeight, informationGap,
                    informationBlockHeight, leftMargin, topMargin);
            }

            // At most six passes. Each pass computes metrics for the current cell size and the
            // sheet size needed with minimum 4-unit cells. SingleCell then derives the sheet from
            // the fixed cell and exits. The fitted mode instead grows the sheet to the
            // requirement, recomputes the cell from the space left, and stops once the change is
            // at most 0.01.
            for (int iteration = 0; iteration < 6; iteration++)
            {
                var metrics = CalculatePowerSpeedTextMetrics(cellSize);
                double titleWidth = metrics.EdgeLabelInset * 2d
                    + metrics.Margin * 2d
                    + EstimatePowerSpeedSingleLineTextWidth("POTENZA / VELOCITA", metrics.TitleHeight);
                double informationWidth = informationLines.Count == 0
                    ? 0d
                    : metrics.EdgeLabelInset * 2d
                        + metrics.Margin * 2d
                        + informationLines.Max(line =>
                            EstimatePowerSpeedSingleLineTextWidth(line, metrics.PhysicalLineHeight));
                // The title band must be wide enough for the widest information line as well as
                // for the title text.
                titleWidth = Math.Max(titleWidth, informationWidth);
                // The required width uses the smallest allowed cell of 4, so the sheet grows only
                // when text alone would not fit.
                double requiredWidth = Math.Max(
                    titleWidth,
                    metrics.EdgeLabelInset * 2d + metrics.Margin * 2d + metrics.LeftMargin
                        + 4d * columns
                        + metrics.Gap * Math.Max(0, columns - 1));
                double requiredHeight = metrics.EdgeLabelInset * 2d + metrics.Margin * 2d + metrics.TopMargin
                    + 4d * rows
                    + metrics.Gap * Math.Max(0, rows - 1);
                if (settings.PowerSpeedSizing == PowerSpeedSizingMode.SingleCell)
                {
                    totalWidth = Math.Max(
                        titleWidth,
                        metrics.EdgeLabelInset * 2d + metrics.Margin * 2d + metrics.LeftMargin
                            + cellSize * columns
                            + metrics.Gap * Math.Max(0, columns - 1));
                    totalHeight = metrics.EdgeLabelInset * 2d + metrics.Margin * 2d + metrics.TopMargin
                        + cellSize * rows
                        + metrics.Gap * Math.Max(0, rows - 1);
                    // The cell size is fixed in SingleCell mode, so one pass is enough.
                    break;
                }

                totalWidth = Math.Max(settings.Width, requiredWidth);
                totalHeight = Math.Max(settings.Height, requiredHeight);
                double horizontalCellSpace = totalWidth - metrics.EdgeLabelInset * 2d - metrics.Margin * 2d
                    - metrics.LeftMargin - metrics.Gap * Math.Max(0, columns - 1);
                double verticalCellSpace = totalHeight - metrics.EdgeLabelInset * 2d - metrics.Margin * 2d
                    - metrics.TopMargin - metrics.Gap * Math.Max(0, rows - 1);
                double nextCellSize = Math.Max(4d, Math.Min(
                    horizontalCellSpace / columns,
                    verticalCellSpace / rows));
                // Converged: the text sizes no longer change the cell size noticeably.
                if (Math.Abs(nextCellSize - cellSize) <= 0.01d)
                {
                    cellSize = nextCellSize;
                    break;
                }
                cellSize = nextCellSize;
            }

            // The loop can end right after changing the cell size, so the metrics and sheet size
            // are recomputed here for the final value.
            var finalMetrics = CalculatePowerSpeedTextMetrics(cellSize);
            double finalTitleWidth = finalMetrics.EdgeLabelInset * 2d
                + finalMetrics.Margin * 2d
                + EstimatePowerSpeedSingleLineTextWidth("POTENZA / VELOCITA", finalMetrics.TitleHeight);
            double finalInformationWidth = informationLines.Count == 0
                ? 0d
                : finalMetrics.EdgeLabelInset * 2d
                    + finalMetrics.Margin * 2d
                    + informationLines.Max(line =>
                        EstimatePowerSpeedSingleLineTextWidth(line, finalMetrics.PhysicalLineHeight));
            finalTitleWidth = Math.Max(finalTitleWidth, finalInformationWidth);
            if (settings.PowerSpeedSizing == PowerSpeedSizingMode.SingleCell)
            {
                totalWidth = Math.Max(
                    finalTitleWidth,
                    finalMetrics.EdgeLabelInset * 2d + finalMetrics.Margin * 2d + finalMetrics.LeftMargin
                        + cellSize * columns
                        + finalMetrics.Gap * Math.Max(0, columns - 1));
                totalHeight = finalMetrics.EdgeLabelInset * 2d + finalMetrics.Margin * 2d + finalMetrics.TopMargin
                    + cellSize * rows
                    + finalMetrics.Gap * Math.Max(0, rows - 1);
            }
            else
            {
                double requiredWidth = Math.Max(
                    finalTitleWidth,
                    finalMetrics.EdgeLabelInset * 2d + finalMetrics.Margin * 2d + finalMetrics.LeftMargin
                        + 4d * columns
                        + finalMetrics.Gap * Math.Max(0, columns - 1));
                double requiredHeight = finalMetrics.EdgeLabelInset * 2d + finalMetrics.Margin * 2d + finalMetrics.TopMargin
                    + 4d * rows
                    + finalMetrics.Gap * Math.Max(0, rows - 1);
                totalWidth = Math.Max(settings.Width, requiredWidth);
                totalHeight = Math.Max(settings.Height, requiredHeight);
                double horizontalCellSpace = totalWidth - finalMetrics.EdgeLabelInset * 2d - finalMetrics.Margin * 2d
                    - finalMetrics.LeftMargin - finalMetrics.Gap * Math.Max(0, columns - 1);
                double verticalCellSpace = totalHeight - finalMetrics.EdgeLabelInset * 2d - finalMetrics.Margin * 2d
                    - finalMetrics.TopMargin - finalMetrics.Gap * Math.Max(0, rows - 1);
                // In the fitted mode the cell is recomputed once more from the final sheet, and
                // the metrics are refreshed so the returned text sizes belong to this cell size.
                cellSize = Math.Max(4d, Math.Min(horizontalCellSpace / columns, verticalCellSpace / rows));
                finalMetrics = CalculatePowerSpeedTextMetrics(cellSize);
            }

            double gridWidth = cellSize * columns + finalMetrics.Gap * Math.Max(0, columns - 1);
            double gridHeight = cellSize * rows + finalMetrics.Gap * Math.Max(0, rows - 1);
            // Space actually available for the grid after the inset, the margins and the left
            // label column. Anything beyond the grid's own width becomes extraX, which is split
            // evenly on both sides.
            double availableTextWidth = totalWidth - finalMetrics.EdgeLabelInset * 2d
                - finalMetrics.Margin * 2d - finalMetrics.LeftMargin;
            double availableTextHeight = totalHeight - finalMetrics.EdgeLabelInset * 2d
                - finalMetrics.Margin * 2d - finalMetrics.TopMargin;
            double extraX = Math.Max(0d, availableTextWidth - gridWidth);
            double extraY = Math.Max(0d, availableTextHeight - gridHeight);
            // Top of the title: one inset plus one margin below the sheet edge.
            double baseY = finalMetrics.EdgeLabelInset + finalMetrics.Margin;
            return new PowerSpeedTestLayout
            {
                TotalWidth = totalWidth,
                TotalHeight = totalHeight,
                CellSize = cellSize,
                Gap = finalMetrics.Gap,
                Margin = finalMetrics.Margin,
                LabelLeft = finalMetrics.LeftMargin,
                LabelTop = finalMetrics.TopMargin,
                OuterInset = finalMetrics.EdgeLabelInset,
                GridX = finalMetrics.EdgeLabelInset + finalMetrics.Margin + finalMetrics.LeftMargin + extraX / 2d,
                GridY = baseY + finalMetrics.TopMargin + extraY / 2d,
                TitleY = baseY,
                InfoY = baseY + finalMetrics.TitleHeight + finalMetrics.SectionGap,
                PowerLabelY = baseY + finalMetrics.TitleHeight + finalMetrics.SectionGap
                    + (informationLines.Count > 0
                        ? finalMetrics.InformationBlockHeight + finalMetrics.SectionGap
                        : 0d),
                TitleHeight = finalMetrics.TitleHeight,
                AxisLabelHeight = finalMetrics.AxisLabelHeight,
                InfoLineHeight = finalMetrics.PhysicalLineHeight,
                InfoLineGap = finalMetrics.InformationGap
            };
        }

        /// <summary>
        /// Removes every workspace item's visual from the canvas before clearing the list, so
        /// nothing stays drawn without a backing item. It iterates over a copy of the list, clears
        /// the selection, and leaves the layers untouched.
        /// </summary>
        private void ClearWorkspaceForLaserTest()
        {
            ClearCamPreviewOverlay();
            ClearManualPerforationDraft(true);
            foreach (var item in _workspaceItems.ToList())
            {
                if (item.Visual != null)
                    WorkspaceCanvas.Children.Remove(item.Visual);
            }
            _workspaceItems.Clear();
            SelectItem(null);
        }

        /// <summary>
        /// Prefers the configured machine name, then the profile name, then a fixed placeholder,
        /// skipping names the generic checks reject. It then appends the laser type and nominal
        /// power when known. Example: a generic name, profile "Officina", type "CO2" and 40 W give
        /// "Officina / CO2 40 W", with the number as Fmt renders it. A power of 0.01 or less is
        /// omitted.
        /// </summary>
        private string GetAutomaticLaserTestMachineLabel()
        {
            string configuredMachineName = _appConfig?.Machine?.MachineName?.Trim() ?? string.Empty;
            string configuredProfileName = _appConfig?.Machine?.ProfileName?.Trim() ?? string.Empty;
            bool hasSpecificMachineName = !IsGenericLaserTestMachineName(configuredMachineName);
            bool hasSpecificProfileName = !IsGenericLaserTestProfileName(configuredProfileName);
            string machineName = hasSpecificMachineName
                ? configuredMachineName
                : hasSpecificProfileName
                    ? configuredProfileName
                    : "Macchina non impostata";
            string laserType = _appConfig?.Machine?.LaserType?.Trim() ?? string.Empty;
            double power = _appConfig?.Machine?.NominalPowerWatts ?? 0d;
            string machineDescriptor = string.IsNullOrWhiteSpace(laserType) ? string.Empty : laserType;
            if (power > 0.01d)
            {
                machineDescriptor = string.IsNullOrWhiteSpace(machineDescriptor)
                    ? $"{Fmt(power)} W"
                    : $"{machineDescriptor} {Fmt(power)} W";
            }
            return string.IsNullOrWhiteSpace(machineDescriptor)
                ? machineName
                : $"{machineName} / {machineDescriptor}";
        }

        /// <summary>
        /// Names are compared after normalising, so "Macchina laser" matches "MACCHINALASER". Any
        /// name containing "MITANIA" also counts as generic.
        /// </summary>
        private static bool IsGenericLaserTestMachineName(string? value)
        {
            string normalized = NormalizeLaserTestIdentityName(value);
            // A blank or empty normalised name also counts as generic.
            return string.IsNullOrWhiteSpace(normalized)
                || normalized.Contains("MITANIA", StringComparison.Ordinal)
                || normalized is "MACHINE" or "MACCHINA" or "LASER" or "MACCHINALASER" or "LASERMACHINE";
        }

        /// <summary>
        /// Same normalisation as for machine names, so "Profilo principale" or "default-profile"
        /// count as placeholders, as does an empty name.
        /// </summary>
        private static bool IsGenericLaserTestProfileName(string? value)
        {
            string normalized = NormalizeLaserTestIdentityName(value);
            return string.IsNullOrWhiteSpace(normalized)
                || normalized is "PROFILOPRINCIPALE"
                    or "PROFILOMACCHINA"
                    or "NUOVOPROFILO"
                    or "DEFAULT"
                    or "DEFAULTPROFILE";
        }

        /// <summary>
        /// Upper-cases with invariant rules and keeps only letters and digits. "Nuovo profilo!"
        /// becomes "NUOVOPROFILO". Accented letters count as letters and are kept.
        /// </summary>
        private static string NormalizeLaserTestIdentityName(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            var builder = new StringBuilder(value.Length);
            string uppercase = value.Trim().ToUpperInvariant();
            for (int character = 0; character < uppercase.Length; character++)
            {
                char current = uppercase[character];
                if (char.IsLetterOrDigit(current))
                    builder.Append(current);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Trims, cuts to maximumLength characters, and trims again in case the cut ends inside
        /// whitespace. maximumLength must not be negative for the slice.
        /// </summary>
        private static string LimitLaserTestInformation(string? value, int maximumLength)
        {
            string trimmed = (value ?? string.Empty).Trim();
            return trimmed.Length <= maximumLength ? trimmed : trimmed[..maximumLength].TrimEnd();
        }

        /// <summary>
        /// Decomposes to form D and drops the combining marks, so "velocità" becomes "VELOCITA".
        /// Only A–Z, digits, '-', '.' and '/' are kept, upper-cased. Every run of other characters
        /// becomes one space, so "Legno: 3 mm" becomes "LEGNO 3 MM".
        /// </summary>
        private static string NormalizePowerSpeedInformationText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string decomposed = value.Trim().Normalize(NormalizationForm.FormD);
            var result = new StringBuilder(decomposed.Length);
            bool previousWasSpace = false;
            foreach (char character in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                    continue;

                char upper = char.ToUpperInvariant(character);
                bool isSupported = upper is >= 'A' and <= 'Z'
                    || upper is >= '0' and <= '9'
                    || upper is '-' or '.' or '/';
                if (isSupported)
                {
                    result.Append(upper);
                    previousWasSpace = false;
                    continue;
                }
                if (!previousWasSpace)
                {
                    result.Append(' ');
                    previousWasSpace = true;
                }
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// Greedy word wrap. The first line starts with the normalised prefix, and words are
        /// appended while the line stays within maximumCharacters. Continuation lines start without
        /// the prefix. After maximumLines lines the remaining words are dropped. As an iterator it
        /// runs only when enumerated, here by AddRange.
        /// </summary>
        private static IEnumerable<string> WrapPowerSpeedInformationLine(
            string prefix,
            string? value,
            int maximumCharacters,
            int maximumLines)
        {
            string normalizedValue = NormalizePowerSpeedInformationText(value);
            if (string.IsNullOrWhiteSpace(normalizedValue))
                yield break;
            if (maximumLines <= 0)
                yield break;

            string normalizedPrefix = NormalizePowerSpeedInformationText(prefix);
            List<string> words = normalizedValue.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            string current = normalizedPrefix;
            int emitted = 0;

            foreach (string word in words)
            {
                string candidate = string.IsNullOrWhiteSpace(current) ? word : $"{current} {word}";
                // The first word is always joined to the prefix even when that overflows, so a
                // line never holds the prefix alone. The overflow is then truncated to the limit.
                if (candidate.Length <= maximumCharacters
                    || string.Equals(current, normalizedPrefix, StringComparison.Ordinal))
                {
                    current = candidate.Length <= maximumCharacters
                        ? candidate
                        : candidate[..maximumCharacters].TrimEnd();
                    continue;
                }

                // Emits the full line and counts it before starting a new one, so the limit is
                // checked right after each emitted line.
                yield return current;
                emitted++;
                if (emitted >= maximumLines)
                    yield break;
                // A single word longer than a line is truncated, not split across lines.
                current = word.Length <= maximumCharacters ? word : word[..maximumCharacters].TrimEnd();
            }

            // Flushes the last partial line if the line budget is not already used up.
            if (!string.IsNullOrWhiteSpace(current) && emitted < maximumLines)
                yield return current;
        }

        /// <summary>
        /// Returns nothing when test information is disabled. Otherwise each enabled field becomes
        /// wrapped, prefixed lines of at most 46 characters: machine and air assist up to two lines
        /// each, date one, material and notes up to two each. The total is capped at ten.
        /// </summary>
        private IReadOnlyList<string> BuildPowerSpeedTestInformationLines(LaserTestSettings settings)
        {
            if (!settings.IncludeTestInformation)
                return Array.Empty<string>();

            var lines = new List<string>();
            if (settings.IncludeMachineName)
            {
                // An explicitly set machine name wins over the label built from the machine
                // configuration.
                string machineName = string.IsNullOrWhiteSpace(settings.AutomaticMachineName)
                    ? GetAutomaticLaserTestMachineLabel()
                    : settings.AutomaticMachineName;
                lines.AddRange(WrapPowerSpeedInformationLine("MACCHINA -", machineName, 46, 2));
            }
            if (settings.IncludeDate)
            {
                // Uses the local current date, so a call after midnight gives a different line
                // than an earlier one.
                lines.AddRange(WrapPowerSpeedInformationLine(
                    "DATA -",
                    DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    46,
                    1));
            }
            if (settings.IncludeAirAssistState)
            {
                // Reports samples as OFF in fill mode, matching the air assist forced off on the
                // sample layer.
                string samples = settings.PowerSpeedMode == PowerSpeedTestMode.EngraveFill
                    ? "CAMPIONI OFF"
                    : $"CAMPIONI {(settings.SampleAirAssist ? "ON" : "OFF")}";
                string outer = settings.IncludeOuterCut
                    ? $"CONTORNO {(settings.OuterCutAirAssist ? "ON" : "OFF")}"
                    : "CONTORNO NON USATO";
                lines.AddRange(WrapPowerSpeedInformationLine(
                    "AIR ASSIST -",
                    $"{samples} / {outer}",
                    46,
                    2));
            }
            // Thickness is normalised here, and the description later inside the wrapper. With no
            // description the line reads "SPESSORE" followed by the thickness; otherwise
            // description and thickness are joined with " / ".
            string material = settings.MaterialDescription;
            string thickness = NormalizePowerSpeedInformationText(settings.MaterialThickness);
            if (!string.IsNullOrWhiteSpace(thickness))
                material = string.IsNullOrWhiteSpace(material) ? $"SPESSORE {thickness}" : $"{material} / {thickness}";
            lines.AddRange(WrapPowerSpeedInformationLine("MATERIALE -", material, 46, 2));
            lines.AddRange(WrapPowerSpeedInformationLine("NOTE -", settings.TestComment, 46, 2));
            return lines.Take(10).ToArray();
        }

        /// <summary>
        /// Power/speed tests take every size and position from CalculatePowerSpeedTestLayout and
        /// assign items to the given layers. Other test kinds use fixed margins (7, 24, 15, gap 3)
        /// and minimum cells of 8 × 7, and draw a guide grid with engraved hatch lines. Every
        /// coordinate is offset from an origin at 0,0.
        /// </summary>
        private List<WorkspaceItem> BuildMatrixLaserTestItems(
            LaserTestSettings settings,
            string title,
            LaserPowerSpeedLayerSet? powerSpeedLayers)
        {
            var result = new List<WorkspaceItem>();
            double originX = 0d;
            double originY = 0d;
            bool powerSpeedTest = settings.Kind == LaserTestKind.PowerSpeed;
            PowerSpeedTestLayout? layout = powerSpeedTest
                ? CalculatePowerSpeedTestLayout(settings)
                : null;
            double margin = layout?.Margin ?? 7d;
            double leftMargin = layout?.LabelLeft ?? 24d;
            double topMargin = layout?.LabelTop ?? 15d;
            double gap = layout?.Gap ?? 3d;
            double minCellWidth = powerSpeedTest ? 4d : 8d;
            double minCellHeight = powerSpeedTest ? 4d : 7d;
            // Only used when there is no layout. Columns and Rows are not clamped here, unlike in
            // the layout.
            double minTotalWidth = margin * 2d + leftMargin
                + minCellWidth * settings.Columns
                + gap * Math.Max(0, settings.Columns - 1);
            double minTotalHeight = margin * 2d + topMargin
                + minCellHeight * settings.Rows
                + gap * Math.Max(0, settings.Rows - 1);
            double totalWidth = layout?.TotalWidth
                ?? Math.Max(settings.Width, minTotalWidth);
            double totalHeight = layout?.TotalHeight
                ?? Math.Max(settings.Height, minTotalHeight);
            // Without a layout, cells share the remaining space. Width 120 and 5 columns give (120
            // − 14 − 24 − 12) / 5 = 14. With a layout, cells are square.
            double cellWidth = layout?.CellSize
                ?? Math.Max(minCellWidth, (totalWidth - margin * 2d - leftMargin - gap * (settings.Columns - 1)) / settings.Columns);
            double cellHeight = layout?.CellSize
                ?? Math.Max(minCellHeight, (totalHeight - margin * 2d - topMargin - gap * (settings.Rows - 1)) / settings.Rows);
            double gridX = originX + (layout?.GridX ?? margin + leftMargin);
            double gridY = originY + (layout?.GridY ?? margin + topMargin);
            string? sampleLayerId = powerSpeedLayers?.SampleLayerId;
            string? labelLayerId = powerSpeedLayers?.LabelLayerId;
            string? outerCutLayerId = powerSpeedLayers?.OuterCutLayerId;

            // Other test kinds get a guide rectangle around the whole area and a title as a single
            // text item, limited to 72 units wide.
            if (!powerSpeedTest)
            {
                result.Add(CreateLaserTestGuideRectangle(originX, originY, totalWidth, totalHeight, "Area test laser"));
                result.Add(CreateLaserTestText(
                    originX + margin,
                    originY + 1.8,
                    Math.Min(72d, totalWidth - margin * 2d),
                    6d,
                    title,
                    5.8,
                    OperationKind.Engrave));
            }
            else
            {
                double titleHeight = layout?.TitleHeight ?? 5.2d;
                double titleWidth = EstimatePowerSpeedSingleLineTextWidth(title, titleHeight);
                // The title is centred on the sheet but never starts left of the margin.
                double titleX = originX + Math.Max(margin, (totalWidth - titleWidth) / 2d);
                AddPowerSpeedSingleLineTextItems(
                    result, titleX,
                    originY + (layout?.TitleY ?? 1.6d),
                    title, titleHeight,
                    OperationKind.Engrave,
                    null, null, namePrefix: "Titolo test laser",
                    layerId: labelLayerId);
                IReadOnlyList<string> informationLines = BuildPowerSpeedTestInformationLines(settings);
                double infoHeight = layout?.InfoLineHeight ?? 2.2d;
                double infoGap = layout?.InfoLineGap ?? 0.5d;
                // Information lines are left-aligned at inset plus margin. Each one sits one line
                // height plus one line gap below the previous.
                double infoX = originX + (layout?.OuterInset ?? 0d) + margin;
                double infoY = originY + (layout?.InfoY ?? titleHeight + 3d);
                for (int lineIndex = 0; lineIndex < informationLines.Count; lineIndex++)
                {
                    AddPowerSpeedSingleLineTextItems(
                        result, infoX,
                        infoY + lineIndex * (infoHeight + infoGap),
                        informationLines[lineIndex],
                        infoHeight,
                        OperationKind.Engrave,
                        null, null, namePrefix: "Dati test laser",
                        layerId: labelLayerId);
                }
            }

            // One power label per column, with the same interpolation the samples in that column
            // use.
            for (int column = 0; column < settings.Columns; column++)
            {
                double power = InterpolateLaserTest(settings.MinPower, settings.MaxPower, settings.Columns, column);
                string label = $"P{Math.Round(power)}";
                if (powerSpeedTest)
                {
                    double labelHeight = layout?.AxisLabelHeight ?? 3.9d;
                    double labelWidth = EstimatePowerSpeedSingleLineTextWidth(label, labelHeight);
                    // Centred over its cell. A label wider than the cell starts at the cell's left
                    // edge.
                    double labelX = gridX + column * (cellWidth + gap)
                        + Math.Max(0d, (cellWidth - labelWidth) / 2d);
                    AddPowerSpeedSingleLineTextItems(
                        result, labelX,
                        originY + (layout?.PowerLabelY ?? margin + 5.8d),
                        label, labelHeight,
                        OperationKind.Engrave,
                        null, null, namePrefix: "Etichetta potenza",
                        layerId: labelLayerId);
                }
                else
                    result.Add(CreateLaserTestText(gridX + column * (cellWidth + gap), originY + margin + 6.2, cellWidth, 5, label, 4.6, OperationKind.Engrave, powerOverride: power));
            }

            for (int row = 0; row < settings.Rows; row++)
            {
                double speed = InterpolateLaserTest(settings.MinSpeed, settings.MaxSpeed, settings.Rows, row);
                double displaySpeed = LaserSpeedUnits.ToDisplayUnit(speed, CurrentSpeedUnitMode);
                string label = $"V{Math.Round(displaySpeed)}";
                if (powerSpeedTest)
                {
                    double labelHeight = layout?.AxisLabelHeight ?? 3.9d;
                    // Speed labels are right-aligned inside the left label column, less 2 units
                    // (at least 5), and vertically centred on their row.
                    double reservedWidth = Math.Max(5d, leftMargin - 2d);
                    double labelWidth = EstimatePowerSpeedSingleLineTextWidth(label, labelHeight);
                    double labelX = originX
                        + (layout?.OuterInset ?? 0d)
                        + margin
                        + Math.Max(0d, reservedWidth - labelWidth);
                    double labelY = gridY + row * (cellHeight + gap) + Math.Max(0d, (cellHeight - labelHeight) / 2d);
                    AddPowerSpeedSingleLineTextItems(
                        result, labelX, labelY,
                        label, labelHeight,
                        OperationKind.Engrave,
                        null, null, namePrefix: "Etichetta velocità",
                        layerId: labelLayerId);
                }
                else
                    result.Add(CreateLaserTestText(originX + margin, gridY + row * (cellHeight + gap) + cellHeight * 0.3, leftMargin - 3, 5, label, 4.3, OperationKind.Engrave, speedOverride: speed));
            }

            // Rows vary speed and columns vary power, so each cell tests one power/speed pair
            // through per-item overrides.
            for (int row = 0; row < settings.Rows; row++)
            {
                double speed = InterpolateLaserTest(settings.MinSpeed, settings.MaxSpeed, settings.Rows, row);
                for (int column = 0; column < settings.Columns; column++)
                {
                    double power = InterpolateLaserTest(settings.MinPower, settings.MaxPower, settings.Columns, column);
                    double localX = gridX + column * (cellWidth + gap);
                    double localY = gridY + row * (cellHeight + gap);
                    if (powerSpeedTest)
                    {
                        // With a layout, width and height are both CellSize, so the square fills
                        // the cell. The centring applies only if they differ.
                        double squareSize = Math.Max(1d, Math.Min(cellWidth, cellHeight));
                        double squareX = localX + (cellWidth - squareSize) / 2d;
                        double squareY = localY + (cellHeight - squareSize) / 2d;
                        bool engraveFill = settings.PowerSpeedMode == PowerSpeedTestMode.EngraveFill;
                        WorkspaceItem item = WorkspaceItem.CreateRectangle(squareX, squareY, squareSize, squareSize);
                        item.Name = engraveFill
                            ? $"Riempimento P{Math.Round(power)} V{Math.Round(LaserSpeedUnits.ToDisplayUnit(speed, CurrentSpeedUnitMode))}"
                            : $"Taglio quadrato P{Math.Round(power)} V{Math.Round(LaserSpeedUnits.ToDisplayUnit(speed, CurrentSpeedUnitMode))}";
                        item.Operation = engraveFill ? OperationKind.Engrave : OperationKind.Cut;
                        item.LayerId = sampleLayerId;
                        item.WorkSpeedOverride = speed;
                        item.PowerPercentOverride = power;
                        item.CompletePassesBeforeNextItem = true;
                        item.StrokeThickness = 0.25d;
                        // 12% of the side, kept between 0.8 and 3: a 10-unit square gets radius
                        // 1.2.
                        item.RectangleCornerRadius = Math.Clamp(squareSize * 0.12d, 0.8d, 3d);
                        result.Add(item);
                    }
                    else
                    {
                        WorkspaceItem cell = WorkspaceItem.CreateRectangle(localX, localY, cellWidth, cellHeight);
                        cell.Name = $"Cella P{Math.Round(power)} V{Math.Round(LaserSpeedUnits.ToDisplayUnit(speed, CurrentSpeedUnitMode))}";
                        cell.Operation = OperationKind.Guide;
                        cell.StrokeThickness = 0.25d;
                        result.Add(cell);
                        // Hatch lines are cellHeight/6 apart (at least 1) and inset 1 on each
                        // side. For a 12-high cell, lines fall at 2, 4, 6, 8 and 10 below the top,
                        // stopping before 11.5.
                        double hatchSpacing = Math.Max(1d, cellHeight / 6d);
                        double y = localY + hatchSpacing;
                        while (y < localY + cellHeight - 0.5)
                        {
                            WorkspaceItem hatch = WorkspaceItem.CreateLine(localX + 1d, y, Math.Max(1d, cellWidth - 2d), 0d);
                            hatch.Name = $"Incisione P{Math.Round(power)} V{Math.Round(LaserSpeedUnits.ToDisplayUnit(speed, CurrentSpeedUnitMode))}";
                            hatch.Operation = OperationKind.Engrave;
                            hatch.WorkSpeedOverride = speed;
                            hatch.PowerPercentOverride = power;
                            hatch.StrokeThickness = 0.35d;
                            result.Add(hatch);
                            y += hatchSpacing;
                        }
                    }
                }
            }

            // A contour only appears when an outer cut was requested and a contour layer ID was
            // supplied, which CreateLaserPowerSpeedTestLayers provides only in that case. It spans
            // the whole sheet from the origin.
            if (powerSpeedTest && settings.IncludeOuterCut && !string.IsNullOrWhiteSpace(outerCutLayerId))
            {
                WorkspaceItem outerCut = WorkspaceItem.CreateRectangle(originX, originY, totalWidth, totalHeight);
                outerCut.Name = "Contorno esterno test potenza velocità";
                outerCut.Operation = OperationKind.Cut;
                outerCut.LayerId = outerCutLayerId;
                outerCut.CompletePassesBeforeNextItem = true;
                outerCut.StrokeThickness = 0.35d;
                result.Add(outerCut);
            }

            return result;
        }
    }
}
