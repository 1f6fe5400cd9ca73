using System;
using System.Globalization;

namespace Mitania;

/// <summary>
/// Conversioni tra le unità di velocità del laser.
/// </summary>
internal static class LaserSpeedUnits
{
    public const string LaserTypeDiode = "Diodo";
    public const string LaserTypeCo2 = "CO2";
    public const string MmMin = "mm/min";
    public const string MmSec = "mm/sec";
    /// <summary>
    /// Speeds are stored in mm/min everywhere. mm/s is only a display unit, reached by dividing or
    /// multiplying by 60.
    /// </summary>
    private const double SecondsPerMinute = 60d;

    /// <summary>
    /// Normalizza il tipo di laser.
    /// </summary>
    public static string NormalizeLaserType(string value)
    {
        // Any value containing "co2", in any case, counts as CO2. Null, empty and every other text
        // fall back to the diode type.
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Equals(LaserTypeCo2, StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("co2", StringComparison.OrdinalIgnoreCase))
        {
            return LaserTypeCo2;
        }

        return LaserTypeDiode;
    }

    /// <summary>
    /// Normalizza la modalità dell'unità di velocità.
    /// </summary>
    public static string NormalizeSpeedUnitMode(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        // "mm/s" needs its own check because it does not contain "sec". Null, empty and unknown
        // values become mm/min.
        if (trimmed.Equals(MmSec, StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("mm/s", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("sec", StringComparison.OrdinalIgnoreCase))
        {
            return MmSec;
        }

        return MmMin;
    }

    /// <summary>
    /// Restituisce l'unità di velocità preferita per il tipo di laser.
    /// </summary>
    public static string GetPreferredSpeedUnitForLaserType(string laserType)
    {
        return NormalizeLaserType(laserType) == LaserTypeCo2 ? MmSec : MmMin;
    }

    /// <summary>
    /// Indica se il laser è di tipo CO2.
    /// </summary>
    public static bool IsCo2(string laserType)
    {
        return NormalizeLaserType(laserType) == LaserTypeCo2;
    }

    /// <summary>
    /// Indica se l'unità è mm/sec.
    /// </summary>
    public static bool IsMmSec(string unitMode)
    {
        return NormalizeSpeedUnitMode(unitMode) == MmSec;
    }

    /// <summary>
    /// Restituisce l'etichetta da mostrare per l'unità.
    /// </summary>
    public static string GetDisplayLabel(string unitMode)
    {
        // The label "mm/s" differs from the stored mode string "mm/sec".
        return IsMmSec(unitMode) ? "mm/s" : MmMin;
    }

    /// <summary>
    /// Converte una velocità in mm/min nell'unità mostrata.
    /// </summary>
    public static double ToDisplayUnit(double speedMmMin, string unitMode)
    {
        // Example: 1200 mm/min is shown as 20 mm/s.
        return IsMmSec(unitMode) ? speedMmMin / SecondsPerMinute : speedMmMin;
    }

    /// <summary>
    /// Converte una velocità dall'unità mostrata in mm/min.
    /// </summary>
    public static double FromDisplayUnit(double speed, string unitMode)
    {
        return IsMmSec(unitMode) ? speed * SecondsPerMinute : speed;
    }

    /// <summary>
    /// Interpreta il testo di una velocità nell'unità mostrata e la restituisce in mm/min.
    /// </summary>
    public static bool TryParseDisplaySpeed(string text, string unitMode, out double speedMmMin)
    {
        // speedMmMin stays 0 whenever false is returned.
        speedMmMin = 0d;
        // A comma is always taken as the decimal point, so "12,5" parses as 12.5 and "1,200" as
        // 1.2.
        var normalized = (text ?? string.Empty).Trim().Replace(',', '.');
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed)
            || !double.IsFinite(speed)
            || speed <= 0d)
        {
            return false;
        }

        speedMmMin = FromDisplayUnit(speed, unitMode);
        // Checked again because multiplying a very large mm/s value by 60 can overflow to
        // infinity.
        return double.IsFinite(speedMmMin) && speedMmMin > 0d;
    }
}
