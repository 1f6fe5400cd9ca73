namespace Mitania.ImageTracing;

public enum ImageTraceMode
{
    Silhouette,
    SilhouetteWithDetails,
    LineArt,
    TechnicalCenterline
}

public enum PathSemantic
{
    Outline,
    Detail,
    Centerline,
    Hole,
    FilledRegion
}
