using System.Globalization;
using Workbench.Piping.Model;

namespace Workbench.Piping.Pcf;

/// <summary>
/// A coordinate line — <c>END-POINT</c>, <c>CENTRE-POINT</c> and
/// <c>BRANCH1-POINT</c> all carry <c>X Y Z &lt;bore&gt; …</c>, and PCF
/// tolerates omitted coordinates, which appear as a bare <c>,</c>.
/// </summary>
public readonly record struct PcfPoint(Vec3 Point, string Rest)
{
    public static PcfPoint Parse(string value)
    {
        // A null separator splits on any whitespace, so tabs and runs of blanks are treated alike.
        var t = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // A missing or non-numeric token, such as a bare comma, becomes NaN rather than throwing;
        // culture is fixed so "1.5" parses everywhere.
        double D(int i) => i < t.Length && double.TryParse(t[i], NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

        // Everything after the third token is rejoined with single blanks, so original spacing in
        // Rest is not preserved.
        return new PcfPoint(new Vec3(D(0), D(1), D(2)), string.Join(" ", t.Skip(3)));
    }

    /// <summary>False when the position is a PCF omission rather than a measurement.</summary>
    public bool HasCoordinates => !double.IsNaN(Point.X) && !double.IsNaN(Point.Y) && !double.IsNaN(Point.Z);

    /// <summary>The first value after the coordinates, when it is a number.</summary>
    public double? Bore =>
        double.TryParse(Rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var b) ? b : null;
}
