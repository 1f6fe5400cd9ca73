/*
 * Immutable value pairing a centre point with a relative scale and an angle in degrees.
 */
namespace Mitania;

internal readonly record struct ChessboardPoseDescriptor(
    double CenterX,
    double CenterY,
    double RelativeScale,
    double AngleDegrees);
