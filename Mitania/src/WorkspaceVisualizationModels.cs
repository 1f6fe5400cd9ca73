namespace Mitania;

public enum WorkspaceGridVisualStyle
{
    Lines,
    Dots,
    Crosses
}

public enum WorkspaceRulerSides
{
    All,
    TopAndLeft,
    BottomAndRight
}

public enum WorkspaceRasterPreviewQuality
{
    Fast,
    Balanced,
    High
}
