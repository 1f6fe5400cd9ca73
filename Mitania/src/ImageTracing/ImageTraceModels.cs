namespace Mitania.ImageTracing;

public enum ImageTraceMode
{
    Silhouette,
    SilhouetteWithDetails,
    LineArt,
    TechnicalCenterline,
    Auto
}

public enum PathSemantic
{
    Outline,
    Detail,
    Centerline,
    Hole,
    FilledRegion,
    InnerDetail
}
