/*
 * Holds the settings and working-data types that MainWindow uses for laser power/speed test grids,
 * layer fill scanning, component listings, local project sharing, maze generation and the material
 * library. Most are plain property bags with defaults. The two laser test types also repair their
 * own values: LaserPowerSpeedPresetConfiguration.Normalize clamps every numeric field into a fixed
 * range and replaces non-finite values with the defaults.
 * LaserTestPreferencesConfiguration.Normalize then applies that to the defaults, the remembered
 * values and each preset, and deduplicates, caps and sorts the preset list. Clone methods build
 * new instances so that edits to a copy do not reach the stored configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Mitania;

public partial class MainWindow : Window
{
    private sealed partial class LaserPowerSpeedPresetConfiguration
    {
        /// <summary>
        /// A new instance gets a fresh 32-character hex id, because the "N" format drops the
        /// hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Preset test";
        public string Mode { get; set; } = "cut";
        public string SizingMode { get; set; } = "overall";
        public double MinSpeed { get; set; } = 100;
        public double MaxSpeed { get; set; } = 900;
        public double MinPower { get; set; } = 40;
        public double MaxPower { get; set; } = 90;
        public int Columns { get; set; } = 6;
        public int Rows { get; set; } = 9;
        public double WidthMm { get; set; } = 100;
        public double HeightMm { get; set; } = 100;
        public double CellSizeMm { get; set; } = 10;
        public double CellGapMm { get; set; } = 1.2;
        public int SamplePasses { get; set; } = 1;
        public bool SampleAirAssist { get; set; } = true;
        public double FillSpacingMm { get; set; } = 0.2;
        public double LabelSpeed { get; set; } = 1800;
        public double LabelPower { get; set; } = 10;
        public bool IncludeOuterCut { get; set; } = true;
        public double OuterCutSpeed { get; set; } = 300;
        public double OuterCutPower { get; set; } = 80;
        public int OuterCutPasses { get; set; } = 1;
        public bool OuterCutAirAssist { get; set; } = true;
        public bool IncludeMachineName { get; set; } = true;
        public bool IncludeDate { get; set; }
        public bool IncludeAirAssistState { get; set; }
        public string MaterialDescription { get; set; } = string.Empty;
        public string MaterialThickness { get; set; } = string.Empty;

        /// <summary>
        /// Copies the Id unchanged, so a clone is the same preset. Callers that need a distinct
        /// preset must assign a new Id themselves.
        /// </summary>
        public LaserPowerSpeedPresetConfiguration Clone()
        {
            return new LaserPowerSpeedPresetConfiguration
            {
                Id = Id,
                Name = Name,
                Mode = Mode,
                SizingMode = SizingMode,
                MinSpeed = MinSpeed,
                MaxSpeed = MaxSpeed,
                MinPower = MinPower,
                MaxPower = MaxPower,
                Columns = Columns,
                Rows = Rows,
                WidthMm = WidthMm,
                HeightMm = HeightMm,
                CellSizeMm = CellSizeMm,
                UseCustomCellGap = UseCustomCellGap,
                CellGapMm = CellGapMm,
                SamplePasses = SamplePasses,
                SampleAirAssist = SampleAirAssist,
                FillSpacingMm = FillSpacingMm,
                LabelSpeed = LabelSpeed,
                LabelPower = LabelPower,
                IncludeOuterCut = IncludeOuterCut,
                OuterCutSpeed = OuterCutSpeed,
                OuterCutPower = OuterCutPower,
                OuterCutPasses = OuterCutPasses,
                OuterCutAirAssist = OuterCutAirAssist,
                IncludeTestInformation = IncludeTestInformation,
                IncludeMachineName = IncludeMachineName,
                IncludeDate = IncludeDate,
                IncludeAirAssistState = IncludeAirAssistState,
                MaterialDescription = MaterialDescription,
                MaterialThickness = MaterialThickness
            };
        }

        /// <summary>
        /// Fixes values in place so the preset can always be used, whatever was loaded or typed.
        /// Each numeric field is clamped to its range, and NaN or infinity falls back to that
        /// field's initializer default; for example, a NaN MinPower becomes 40.
        /// </summary>
        public void Normalize()
        {
            // A blank or whitespace id gets a new GUID rather than staying empty, so the duplicate
            // check in LaserTestPreferencesConfiguration always has a usable key.
            Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id.Trim();
            Name = string.IsNullOrWhiteSpace(Name) ? "Preset test" : Name.Trim();
            // Truncation can leave trailing spaces at the cut, so TrimEnd may make the final name
            // shorter than 64 characters.
            if (Name.Length > 64)
                Name = Name.Substring(0, 64).TrimEnd();

            // Only "fill" in any letter case survives. Every other value, including null, becomes
            // "cut"; "FILL" becomes "fill".
            Mode = string.Equals(Mode, "fill", StringComparison.OrdinalIgnoreCase) ? "fill" : "cut";
            SizingMode = string.Equals(SizingMode, "cell", StringComparison.OrdinalIgnoreCase) ? "cell" : "overall";

            MinSpeed = double.IsFinite(MinSpeed) ? Math.Clamp(MinSpeed, 1, 20000) : 100;
            MaxSpeed = double.IsFinite(MaxSpeed) ? Math.Clamp(MaxSpeed, 1, 20000) : 900;
            // Both ends are clamped first and then swapped if they are reversed. For example,
            // MinSpeed 1200 and MaxSpeed 500 end up as 500 and 1200, so the range is never
            // inverted.
            if (MaxSpeed < MinSpeed)
                (MinSpeed, MaxSpeed) = (MaxSpeed, MinSpeed);

            MinPower = double.IsFinite(MinPower) ? Math.Clamp(MinPower, 1, 100) : 40;
            MaxPower = double.IsFinite(MaxPower) ? Math.Clamp(MaxPower, 1, 100) : 90;
            if (MaxPower < MinPower)
                (MinPower, MaxPower) = (MaxPower, MinPower);

            // Integer fields cannot be NaN, so they are only clamped. A grid of 1 by 12 becomes 2
            // by 10.
            Columns = Math.Clamp(Columns, 2, 10);
            Rows = Math.Clamp(Rows, 2, 10);
            WidthMm = double.IsFinite(WidthMm) ? Math.Clamp(WidthMm, 40, 360) : 100;
            HeightMm = double.IsFinite(HeightMm) ? Math.Clamp(HeightMm, 35, 360) : 100;
            CellSizeMm = double.IsFinite(CellSizeMm) ? Math.Clamp(CellSizeMm, 4, 60) : 10;
            CellGapMm = double.IsFinite(CellGapMm) ? Math.Clamp(CellGapMm, 0.2, 10) : 1.2;
            SamplePasses = Math.Clamp(SamplePasses, 1, 20);
            FillSpacingMm = double.IsFinite(FillSpacingMm) ? Math.Clamp(FillSpacingMm, 0.05, 2) : 0.2;
            LabelSpeed = double.IsFinite(LabelSpeed) ? Math.Clamp(LabelSpeed, 1, 20000) : 1800;
            LabelPower = double.IsFinite(LabelPower) ? Math.Clamp(LabelPower, 1, 100) : 10;
            OuterCutSpeed = double.IsFinite(OuterCutSpeed) ? Math.Clamp(OuterCutSpeed, 1, 20000) : 300;
            OuterCutPower = double.IsFinite(OuterCutPower) ? Math.Clamp(OuterCutPower, 1, 100) : 80;
            OuterCutPasses = Math.Clamp(OuterCutPasses, 1, 20);
            // The free-text material fields go through LimitLaserTestInformation with limits of 48
            // and 20.
            MaterialDescription = LimitLaserTestInformation(MaterialDescription, 48);
            MaterialThickness = LimitLaserTestInformation(MaterialThickness, 20);
        }
    }

    /// <summary>
    /// Holds the stored laser test preferences: the fixed defaults, an optional last-used snapshot,
    /// and the user's named presets.
    /// </summary>
    private sealed class LaserTestPreferencesConfiguration
    {
        public LaserPowerSpeedPresetConfiguration Defaults { get; set; } = new();
        public bool RememberLastPowerSpeedValues { get; set; }
        public LaserPowerSpeedPresetConfiguration? LastPowerSpeedValues { get; set; }
        public List<LaserPowerSpeedPresetConfiguration> PowerSpeedPresets { get; set; } = [];

        /// <summary>
        /// Normalizes this instance before copying. Calling Clone therefore also repairs and
        /// reorders the source, and the copy holds deep copies of every preset.
        /// </summary>
        public LaserTestPreferencesConfiguration Clone()
        {
            Normalize();
            return new LaserTestPreferencesConfiguration
            {
                Defaults = Defaults.Clone(),
                RememberLastPowerSpeedValues = RememberLastPowerSpeedValues,
                LastPowerSpeedValues = LastPowerSpeedValues?.Clone(),
                PowerSpeedPresets = PowerSpeedPresets.Select(preset => preset.Clone()).ToList()
            };
        }

        public void Normalize()
        {
            // The defaults entry is always renamed and given the fixed id "defaults", whatever was
            // stored, and it is created if it was null.
            Defaults ??= new LaserPowerSpeedPresetConfiguration();
            Defaults.Id = "defaults";
            Defaults.Name = "Comportamento predefinito";
            Defaults.Normalize();
            LastPowerSpeedValues?.Normalize();
            PowerSpeedPresets ??= [];

            // The comparison ignores case, so ids "abc" and "ABC" count as duplicates. The later
            // preset gets a new GUID; the loop repeats until the id is unique.
            HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
            List<LaserPowerSpeedPresetConfiguration> presets = [];
            foreach (LaserPowerSpeedPresetConfiguration preset in PowerSpeedPresets)
            {
                // Null entries in a loaded list are dropped instead of raising an error.
                if (preset is null)
                    continue;

                // Normalize runs before the id check because it can replace a blank id with a new
                // GUID.
                preset.Normalize();
                while (!ids.Add(preset.Id))
                    preset.Id = Guid.NewGuid().ToString("N");

                presets.Add(preset);
                // Only the first 100 valid presets, in stored order, are kept. Any later presets
                // are discarded before the list is sorted.
                if (presets.Count >= 100)
                    break;
            }

            // The list is sorted by name using the current culture and ignoring case, so presets
            // keep no insertion order after normalization.
            PowerSpeedPresets = presets.OrderBy(preset => preset.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Groups the workspace items of one layer that share the same fill settings, described by Key,
    /// so they can be handled together.
    /// </summary>
    private sealed class LayerFillBatch
    {
        public WorkspaceLayer Layer { get; init; } = null!;
        public int FirstItemIndex { get; init; }
        public string Key { get; init; } = string.Empty;
        public List<WorkspaceItem> Items { get; } = [];
        /// <summary>
        /// Assumes at least one item has been added: on an empty Items list this indexer throws.
        /// </summary>
        public WorkspaceItem SourceItem => Items[0];
        public double WorkSpeed { get; init; }
        public double PowerPercent { get; init; }
        public double FillSpacing { get; init; }
        public int Passes { get; init; }
        public bool CompletePassesBeforeNextItem { get; init; }
        public bool UseSmartFillTraversal { get; init; }
        public bool EnableAirAssist { get; init; }
        public string LaserMode { get; init; } = "M3";
        public int ManualCutOrderIndex { get; init; }
    }

    /// <summary>
    /// Describes one closed outline used for filling, with its bounds and unsigned area
    /// precomputed.
    /// </summary>
    private sealed class LayerFillPolygon
    {
        public List<Point> Points { get; init; } = [];
        public Rect Bounds { get; init; }
        public double AbsoluteArea { get; init; }
        /// <summary>
        /// ParentIndex and RootIndex start at -1 until nesting is worked out. Depth counts the
        /// nesting level.
        /// </summary>
        public int ParentIndex { get; set; } = -1;
        public int RootIndex { get; set; } = -1;
        public int Depth { get; set; }
    }

    private sealed partial class LayerFillScanContext
    {
        public IReadOnlyList<LayerFillPolygon> Polygons { get; init; } = Array.Empty<LayerFillPolygon>();
        public IReadOnlyList<int> RootIndices { get; init; } = Array.Empty<int>();
        /// <summary>
        /// Maps a polygon index to the indices of the polygons directly inside it. RootIndices
        /// lists the polygons that have no parent.
        /// </summary>
        public IReadOnlyDictionary<int, List<int>> ChildrenByParent { get; init; } = new Dictionary<int, List<int>>();
    }

    private sealed class LayerFillScanGridLayout
    {
        public Point Pivot { get; init; }
        public double FirstAngleScanlineY { get; init; }
        /// <summary>
        /// Null when only one scan angle is used; a value gives the row origin for a second angle.
        /// </summary>
        public double? SecondAngleScanlineY { get; init; }
    }

    private sealed class LayerFillScanCoverage
    {
        /// <summary>
        /// Each row number, stored as a long, maps to the list of start/end intervals already
        /// covered on that row. Each angle keeps its own map.
        /// </summary>
        public Dictionary<long, List<(double, double)>> FirstAngleIntervalsByRow { get; } = new();
        public Dictionary<long, List<(double, double)>> SecondAngleIntervalsByRow { get; } = new();
    }

    private sealed class LayerFillRegion
    {
        public List<int> RootIndices { get; } = [];
        /// <summary>
        /// Starts at int.MaxValue so that any real root index is smaller, and Bounds starts as
        /// Rect.Empty so a union with the first root's bounds gives exactly those bounds.
        /// </summary>
        public int FirstRootIndex { get; set; } = int.MaxValue;
        public Rect Bounds { get; set; } = Rect.Empty;
    }

    /// <summary>
    /// One display row of the layer component list. The text fields are preformatted strings, and
    /// Items holds the workspace items the row stands for.
    /// </summary>
    private sealed class LayerComponentRow
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Quantity { get; set; } = string.Empty;
        public string Position { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
        public Rect Bounds { get; set; } = Rect.Empty;
        public List<WorkspaceItem> Items { get; set; } = [];
    }

    private sealed class LocalProjectShareHeader
    {
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// The payload size is a long, so it is not limited to the int range.
        /// </summary>
        public long BytesLength { get; set; }
        public string SenderMachineName { get; set; } = string.Empty;
        public string LicenseFingerprint { get; set; } = string.Empty;
        public DateTimeOffset CreatedAtUtc { get; set; }
    }

    private readonly partial record struct ThicknessAdapterCandidate(
        WorkspaceItem Item,
        double CurrentSize,
        bool ResizeWidth,
        string Reason,
        ThicknessAdapterCandidateKind CandidateKind,
        RectangleSide? Side,
        int PolylineFirstOffsetPointIndex,
        int PolylineSecondOffsetPointIndex);

    private readonly partial record struct MazeRun(bool IsVertical, double Fixed, double Start, double End)
    {
        /// <summary>
        /// Negative spans are clamped to zero; a run with Start 30 and End 10 has Length 0.
        /// </summary>
        public double Length => Math.Max(0.0, End - Start);
    }

    /// <summary>
    /// Holds the maze generator inputs with their starting values, apparently in millimetres. The
    /// same Seed with the same inputs lets a layout be produced again.
    /// </summary>
    private sealed class MazeGeneratorState
    {
        public double Width { get; set; } = 220.0;
        public double Depth { get; set; } = 160.0;
        public double WallHeight { get; set; } = 38.0;
        public double DividerHeight { get; set; } = 26.0;
        public double Thickness { get; set; } = 3.0;
        public double Kerf { get; set; } = 0.10;
        public double Tolerance { get; set; } = 0.10;
        public double Gap { get; set; } = 12.0;
        public double RequestedCellWidth { get; set; } = 28.0;
        public double RequestedCellDepth { get; set; } = 28.0;
        public MazeDifficulty Difficulty { get; set; } = MazeDifficulty.Medium;
        public int Seed { get; set; } = 12345;
        public bool UseFingerJoints { get; set; } = true;
        public bool AddBottomSlots { get; set; } = true;
        public bool CenterOnMachine { get; set; } = true;
    }

    private sealed class MazeLayout
    {
        public int Columns { get; init; }
        public int Rows { get; init; }
        public double CellWidth { get; init; }
        public double CellDepth { get; init; }
        /// <summary>
        /// Both wall arrays default to 0-by-0, so an unset layout has no walls instead of a null
        /// reference.
        /// </summary>
        public bool[,] VerticalWalls { get; init; } = new bool[0, 0];
        public bool[,] HorizontalWalls { get; init; } = new bool[0, 0];
        public int ExitColumn { get; init; }
        public int ExitRow { get; init; }
        public int SolutionLength { get; init; }
    }

    private sealed class MaterialLibraryFile
    {
        public int Version { get; set; } = 1;
        public List<MaterialLibraryItem> Materials { get; set; } = [];
    }

    private sealed class MaterialLibraryItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "Nuovo materiale";
        public string Category { get; set; } = "Generico";
        public double ThicknessMm { get; set; } = 3;
        public double KerfMm { get; set; } = 0.2;
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// A new material starts with air assist on for cutting only.
        /// </summary>
        public MaterialLibraryPreset Cut { get; set; } = new() { PowerPercent = 70, WorkSpeed = 300, Passes = 1, EnableAirAssist = true };
        public MaterialLibraryPreset Engrave { get; set; } = new() { PowerPercent = 40, WorkSpeed = 900, Passes = 1 };
        public MaterialLibraryPreset Guide { get; set; } = new() { PowerPercent = 10, WorkSpeed = 1800, Passes = 1 };

        /// <summary>
        /// Makes a distinct copy with a new id. A blank newName falls back to a fixed copy name,
        /// and null text fields become empty strings.
        /// </summary>
        public MaterialLibraryItem Clone(string newName)
        {
            return new MaterialLibraryItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(newName) ? "Materiale copia" : newName.Trim(),
                Category = Category ?? string.Empty,
                ThicknessMm = ThicknessMm,
                KerfMm = KerfMm,
                Notes = Notes ?? string.Empty,
                Cut = Cut?.Clone() ?? new MaterialLibraryPreset(),
                Engrave = Engrave?.Clone() ?? new MaterialLibraryPreset { PowerPercent = 40, WorkSpeed = 900 },
                Guide = Guide?.Clone() ?? new MaterialLibraryPreset { PowerPercent = 10, WorkSpeed = 1800 }
            };
        }
    }

    private sealed class MaterialLibraryPreset
    {
        public double PowerPercent { get; set; } = 70;
        public double WorkSpeed { get; set; } = 300;
        public int Passes { get; set; } = 1;
        public bool EnableAirAssist { get; set; }
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// Copies all fields; a null Notes value becomes an empty string.
        /// </summary>
        public MaterialLibraryPreset Clone()
        {
            return new MaterialLibraryPreset
            {
                PowerPercent = PowerPercent,
                WorkSpeed = WorkSpeed,
                Passes = Passes,
                EnableAirAssist = EnableAirAssist,
                Notes = Notes ?? string.Empty
            };
        }
    }
}
