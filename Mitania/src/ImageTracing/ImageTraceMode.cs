/*
 * Enumerations naming the tracing strategy a request selects and the role each traced path plays.
 */
namespace Mitania.ImageTracing;

public enum ImageTraceMode
{
    Auto = 0,
    LineArt = 1,
    InsideDetails = 2,
    SilhouetteThenDetail = 3,
    DarkLinesOnLightBackground = 4,
    LightLinesOnDarkBackground = 5,
    OuterSilhouetteQuality = 6
}

public enum PathSemantic
{
    Detail = 0,
    Silhouette = 1,
    Hole = 2,
    Branch = 3
}
