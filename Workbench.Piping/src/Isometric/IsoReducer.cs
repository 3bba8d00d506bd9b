using System.Globalization;
using Workbench.Piping.Model;

namespace Workbench.Piping.Isometric;

/// <summary>The texts the sheet puts beside a reducer.</summary>
public static class IsoReducer
{
    /// <summary>
    /// FOT or FOB for an eccentric reducer on a level run — the side where the outsides of its
    /// two ends line up — or null for a concentric one, or one on a sloping run.
    /// </summary>
    public static string? FlatLabel(PipeComponent reducer, Vec3 pipeDir)
    {
        bool eccentric = reducer.StockName.Contains("ECC", StringComparison.OrdinalIgnoreCase)
            || reducer.Properties.GetValueOrDefault("PCF Keyword") == "REDUCER-ECCENTRIC";
        if (!eccentric || reducer.Ports.Count < 2 || Math.Abs(pipeDir.Z) > 0.1) return null;
        PipePort a = reducer.Ports[0], b = reducer.Ports[1];
        double ra = (a.NominalMm ?? reducer.OuterDiameterMm ?? 0) / 2, rb = (b.NominalMm ?? reducer.OuterDiameter2Mm ?? 0) / 2;
        double top = Math.Abs(a.Point.Z + ra - (b.Point.Z + rb)), bottom = Math.Abs(a.Point.Z - ra - (b.Point.Z - rb));
        return top <= bottom ? "FOT" : "FOB";
    }

    /// <summary>The two end sizes in port order, as "DN100 x DN80"; null unless both are known.</summary>
    public static string? Sizes(PipeComponent reducer)
    {
        var sizes = reducer.Ports.OrderBy(p => p.Index).Select(p => p.NominalMm).Where(n => n > 0).ToList();
        return sizes.Count < 2 ? null
            : string.Join(" x ", sizes.Take(2).Select(n => "DN" + n!.Value.ToString("0.#", CultureInfo.InvariantCulture)));
    }
}
