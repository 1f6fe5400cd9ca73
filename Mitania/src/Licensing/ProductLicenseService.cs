namespace Mitania.Licensing;

/// <summary>
/// Numeric values are explicit, so reordering or inserting members would change any stored or
/// compared edition values; append new editions with new numbers.
/// </summary>
public enum ProductEdition
{
    Base = 0,
    Trial = 1,
    Beta = 2,
    Pro = 3,
    Dev = 4
}

/// <summary>
/// Values are explicit and contiguous from 0 to 49; new features should take the next free number
/// rather than renumber existing ones.
/// </summary>
public enum ProductFeature
{
    DesignWorkspace = 0,
    SaveProject = 1,
    ProjectImport = 2,
    ExportProject = 3,
    ExportGCode = 4,
    LaserOutput = 5,
    MachineMovement = 6,
    Nesting = 7,
    ProductionFill = 8,
    CameraCalibration = 9,
    CameraVision = 10,
    AdvancedGenerators = 11,
    GeneratorBoxes = 12,
    GeneratorMaze = 13,
    GeneratorChristmasHouse = 14,
    GeneratorPyramid = 15,
    GeneratorPuzzle = 16,
    GeneratorTemplates = 17,
    GeneratorTags = 18,
    GeneratorFrames = 19,
    GeneratorClocks = 20,
    GeneratorGears = 21,
    GeneratorComicClouds = 22,
    GeneratorJoints = 23,
    GeneratorSlots = 24,
    PhotoStudio = 25,
    ImageMasking = 26,
    Remote = 27,
    ConstructionCad = 28,
    AdvancedCam = 29,
    FourWaySymmetry = 30,
    MaterialThicknessAdapter = 31,
    Assembly3D = 32,
    VirtualSheets = 33,
    LocalProjectShare = 34,
    ImageTracing = 35,
    DirectImage = 36,
    MultiLaser = 37,
    BugReporting = 38,
    JobSimulation = 39,
    JobRecovery = 40,
    PrintWorkspace = 41,
    ExternalGCode = 42,
    MaterialLibrary = 43,
    GoogleFonts = 44,
    GrblConsole = 45,
    MachineProfiles = 46,
    WifiConnection = 47,
    LaserTests = 48,
    TimeCalibration = 49
}

/// <summary>
/// LicenseType numbering differs from ProductEdition (Base is 5 here, 0 there), so the two cannot
/// be cast into each other.
/// </summary>
public enum LicenseType
{
    Unknown = 0,
    Trial = 1,
    Full = 2,
    Beta = 3,
    DevBeta = 4,
    Base = 5
}

public enum LicenseStatus
{
    Unknown = 0,
    Missing = 1,
    Trial = 2,
    Active = 3,
    Expired = 4,
    Blocked = 5,
    Revoked = 6,
    Invalid = 7,
    OfflineValid = 8,
    DevBeta = 9,
    Disabled = 10,
    DeviceLimitReached = 11,
    TrialFirstRun = 12,
    NotConfigured = 13
}

/// <summary>
/// BetaFeature members keep the same numbers as the matching ProductFeature members, and 2 is
/// absent, so a cast between the two maps each member to its counterpart.
/// </summary>
[Obsolete("Usa ProductFeature.")]
public enum BetaFeature
{
    DesignWorkspace = 0,
    SaveProject = 1,
    ExportProject = 3,
    ExportGCode = 4,
    LaserOutput = 5,
    MachineMovement = 6,
    Nesting = 7,
    ProductionFill = 8,
    CameraCalibration = 9,
    CameraVision = 10,
    AdvancedGenerators = 11
}
