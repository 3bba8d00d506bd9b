using System.Globalization;
using System.Text.RegularExpressions;
using Workbench.Piping.Model;

namespace Workbench.Piping.Reading;

/// <summary>
/// Turns printed IFC values into numbers.
///
/// <para>A diameter may be written as <c>8"</c>, <c>30 mm</c> or <c>2.5in</c>,
/// and a centre of gravity as <c>x=97.6 mm | y=30 mm | z=34.75 mm</c>. The unit
/// is part of the value, so the number has to be taken before it can be trusted.</para>
///
/// <para>All lengths come out in millimetres and all weights in kilograms, and
/// every consumer converts from those rather than parsing again.</para>
/// </summary>
public static class ValueParser
{
    /// <summary>
    /// A comma is accepted as the decimal mark; Parse swaps it for a point before parsing.
    /// </summary>
    private static readonly Regex Number = new(@"[-+]?\d+(?:[.,]\d+)?(?:[eE][-+]?\d+)?", RegexOptions.Compiled);
    private static readonly Regex Range = new(@"^\s*(\d+(?:[.,]\d+)?)\s*-\s*(\d+(?:[.,]\d+)?)\s*$", RegexOptions.Compiled);
    private static readonly Regex Coordinate = new(@"([xyz])\s*=\s*([-+]?\d+(?:[.,]\d+)?(?:[eE][-+]?\d+)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>The first number in <paramref name="text"/>, or <see langword="null"/>.</summary>
    public static double? Value(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var m = Number.Match(text);
        return m.Success ? Parse(m.Value) : null;
    }

    /// <summary>
    /// Infinite results such as an overflowing exponent become null rather than a number.
    /// </summary>
    private static double? Parse(string s) =>
        double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
        && !double.IsInfinity(v)
            ? v
            : null;

    /// <summary>A length, in millimetres.</summary>
    public static double? Millimetres(string? text)
    {
        var v = Value(text);
        if (v is null)
        {
            return null;
        }

        // Units are matched after lower-casing, so "MM" and "mm" are the same. Example: "2.5in"
        // gives 2.5 × 25.4 = 63.5 mm.
        return Unit(text) switch
        {
            "" or "mm" => v,
            "cm" => v * 10,
            "m" => v * 1000,
            "in" or "\"" => v * 25.4,
            "ft" => v * 304.8,
            // An unrecognised unit is taken at its face value rather than dropped.
            _ => v
        };
    }

    /// <summary>An angle, in degrees.</summary>
    public static double? Degrees(string? text) => Value(text);

    /// <summary>A mass, in kilograms.</summary>
    public static double? Kilograms(string? text)
    {
        var v = Value(text);
        if (v is null)
        {
            return null;
        }

        // Anything but grams, including no unit, is taken as kilograms. Example: "750 g" gives
        // 0.75 kg.
        return Unit(text) switch
        {
            "g" => v / 1000,
            _ => v
        };
    }

    /// <summary>
    /// <c>x=97.6 mm | y=30 mm | z=34.75 mm</c> — a centre, a vector, an end of a run.
    ///
    /// <para>The numbers are taken as written.</para>
    /// </summary>
    public static Vec3? Point(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        double? x = null, y = null, z = null;
        foreach (Match m in Coordinate.Matches(text))
        {
            var v = Parse(m.Groups[2].Value);
            // A coordinate written twice keeps its last value; an unparsable one becomes null and
            // so makes the whole point null.
            switch (char.ToLowerInvariant(m.Groups[1].Value[0]))
            {
                case 'x':
                    x = v;
                    break;
                case 'y':
                    y = v;
                    break;
                case 'z':
                    z = v;
                    break;
            }
        }

        return x is null || y is null || z is null ? null : new Vec3(x.Value, y.Value, z.Value);
    }

    /// <summary>A point written as three length properties rather than as one value, in millimetres.</summary>
    public static Vec3? Point(string? x, string? y, string? z)
    {
        var xv = Millimetres(x);
        var yv = Millimetres(y);
        var zv = Millimetres(z);
        return xv is null || yv is null || zv is null ? null : new Vec3(xv.Value, yv.Value, zv.Value);
    }

    /// <summary>
    /// <c>19 - 75 mm</c> — a range, which <see cref="Value"/> would cut off at
    /// the first number. A reducer's diameters are written this way.
    /// </summary>
    public static (double? From, double? To) Pair(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return (null, null);
        }

        // The range pattern is anchored at both ends and has no sign, so a negative or
        // trailing-text range falls back to a single value.
        var m = Range.Match(text);
        if (m.Success)
        {
            return (Parse(m.Groups[1].Value), Parse(m.Groups[2].Value));
        }

        var v = Value(text);
        return (v, null);
    }

    /// <summary>
    /// <paramref name="text"/> with its number removed, as a unit in lower case:
    /// <c>"200 mm"</c> is <c>"mm"</c> and <c>"8\""</c> is <c>"\""</c>. Empty when
    /// the value is a bare number.
    /// </summary>
    private static string Unit(string? text)
    {
        var m = Number.Match(text!);
        if (!m.Success)
        {
            return "";
        }

        // The unit is looked for only after the first number, so any text before the number is
        // ignored.
        var rest = text![(m.Index + m.Length)..].Trim().ToLowerInvariant();

        // `2.5in` and `8"` both run the unit onto the number; the unit ends where
        // the letters do.
        var end = 0;
        // Spaces inside the unit stop the scan: "200 mm" gives "mm", but "kg m" gives "kg".
        while (end < rest.Length && (char.IsLetter(rest[end]) || rest[end] == '"'))
        {
            end++;
        }

        return rest[..end];
    }
}
