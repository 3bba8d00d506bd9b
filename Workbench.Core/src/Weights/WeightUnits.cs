/*
 * Turns typed masses, lengths and cg points into numbers. TryParseMass and TryParseLength both go
 * through TryNumber, which splits a leading number from an optional unit token. Each then maps
 * that unit to a factor or a LengthUnit, and returns false for a unit it does not list. Lengths
 * end in metres through ToMetres, while points keep their written values.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Workbench.Core.Weights;

/// <summary>The editor's unit rules. Weight splits a number from its unit; a bare
/// number means kilograms. A length without a unit takes the caller's fallback.</summary>
public static class WeightUnits
{
    public const double KgPerPound = 0.45359237;

    /// <summary>
    /// The number may use a dot or a comma as decimal separator and may carry an exponent. The unit
    /// must not start with a digit or space and holds no spaces, so "12,5 kg" gives n "12,5" and u
    /// "kg".
    /// </summary>
    private static readonly Regex Number = new(
        @"^\s*(?<n>[-+]?\d+(?:[.,]\d+)?(?:[eE][-+]?\d+)?)\s*(?<u>[^\d\s][^\s]*)?\s*$",
        RegexOptions.Compiled);
    /// <summary>
    /// The pattern has no anchors, so it finds the coordinates anywhere in the text. The loose
    /// capture classes can take strings like "1-2", which the later double.TryParse calls reject.
    /// </summary>
    private static readonly Regex Coordinates = new(
        @"x\s*=\s*(?<x>[-+0-9.eE]+)\s*,\s*y\s*=\s*(?<y>[-+0-9.eE]+)\s*,\s*z\s*=\s*(?<z>[-+0-9.eE]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Missing unit means kg, and says so through <paramref name="unitAssumed"/>
    /// so the editor can show the assumption.</summary>
    public static bool TryParseMass(string? text, out double kg, out bool unitAssumed)
    {
        kg = 0;
        unitAssumed = false;
        if (!TryNumber(text, out var value, out var unit)) return false;
        double factor = unit.ToLowerInvariant() switch
        {
            "" or "kg" or "kgs" or "kilo" or "kilos" or "kilogram" or "kilograms" => 1,
            "gr" or "gram" or "grams" or "g" => 0.001,
            "ton" or "tons" or "tonne" or "tonnes" or "t" => 1000,
            "lb" or "lbs" or "pound" or "pounds" => KgPerPound,
            _ => 0,
        };
        // Zero is the factor for an unknown unit; a zero value with a known unit still parses.
        if (factor == 0) return false;
        // For "3 lb", the factor is KgPerPound, so kg is 1.36077711 and unitAssumed is false.
        unitAssumed = unit.Length == 0;
        kg = value * factor;
        return true;
    }

    public static bool TryParseLength(string? text, LengthUnit fallback, out double metres)
    {
        metres = 0;
        if (!TryNumber(text, out var value, out var unit)) return false;
        var parsed = unit.ToLowerInvariant() switch
        {
            "" => fallback,
            "mm" => LengthUnit.Millimetre,
            "m" => LengthUnit.Metre,
            "in" or "inch" or "inches" or "\"" => LengthUnit.Inch,
            "ft" or "foot" or "feet" or "'" => LengthUnit.Foot,
            _ => LengthUnit.Auto,
        };
        // Auto marks an unknown unit, so a bare number also fails when the fallback itself is
        // Auto.
        if (parsed is LengthUnit.Auto) return false;
        metres = ToMetres(value, parsed);
        return true;
    }

    /// <summary>
    /// Metre and any other value, including Auto, pass through unchanged; for example, 12 Inch
    /// gives 0.3048.
    /// </summary>
    public static double ToMetres(double value, LengthUnit unit) => unit switch
    {
        LengthUnit.Millimetre => value / 1000.0,
        LengthUnit.Inch => value * 0.0254,
        LengthUnit.Foot => value * 0.3048,
        _ => value,
    };

    /// <summary>Cg point editing: "x=1, y=2, z=3"; the coordinates are returned as
    /// written, without unit conversion.</summary>
    public static bool TryParsePoint(string? text, out double x, out double y, out double z)
    {
        x = y = z = 0;
        if (string.IsNullOrEmpty(text)) return false;
        var m = Coordinates.Match(text);
        return m.Success
            && double.TryParse(m.Groups["x"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            && double.TryParse(m.Groups["y"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out y)
            && double.TryParse(m.Groups["z"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out z);
    }

    private static bool TryNumber(string? text, out double value, out string unit)
    {
        value = 0;
        unit = "";
        if (string.IsNullOrWhiteSpace(text)) return false;
        var m = Number.Match(text);
        if (!m.Success) return false;
        // The comma becomes a dot so that "1,5" parses as 1.5 under the invariant culture.
        if (!double.TryParse(m.Groups["n"].Value.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value)) return false;
        unit = m.Groups["u"].Success ? m.Groups["u"].Value : "";
        // A value that overflows, such as "1e400", parses to infinity and is rejected here.
        return double.IsFinite(value);
    }
}
