/*
 * Estimates the outer surface area of pipe components by treating each kind as a cylinder or a
 * cone frustum sized from its ports. Areas are computed in mm², then summed and converted to m².
 */
using Workbench.Piping.Model;

namespace Workbench.Piping.Production;

/// <summary>Rough outer-surface estimates (mm²).</summary>
public static class SurfaceArea
{
    public static double OfPartMm2(PipeComponent part)
    {
        // If no outer diameter is given, it comes from the first port with a nominal size; no
        // diameter or no ports gives zero.
        var od = part.OuterDiameterMm ?? part.Ports.Select(p => p.NominalMm).FirstOrDefault(n => n.HasValue) ?? 0;
        if (od <= 0 || part.Ports.Count == 0) return 0;
        switch (part.Kind)
        {
            case PipeKind.Pipe:
            case PipeKind.BentPipe:
                return Math.PI * od * part.AxisSegments().Sum(s => s.Item1.DistanceTo(s.Item2));
            case PipeKind.Elbow:
            {
                var ra = part.RadiusMm;
                var angle = part.AngleDeg;
                // Arc length is radius times the angle in radians, so 100 mm at 90° gives about
                // 157 mm. Otherwise the straight distance between ports is used.
                var arc = ra > 0 && angle > 0 ? ra.Value * angle.Value * Math.PI / 180.0 : (part.Ports.Count >= 2 ? part.Ports[0].Point.DistanceTo(part.Ports[1].Point) : 0);
                return Math.PI * od * arc;
            }
            case PipeKind.Reducer:
            {
                if (part.Ports.Count < 2) return 0;
                var d1 = od;
                var d2 = part.OuterDiameter2Mm ?? (part.Ports[1].NominalMm ?? od);
                var dist = part.Ports[0].Point.DistanceTo(part.Ports[1].Point);
                // Lateral area of a cone frustum is π times the mean diameter times the slant
                // height.
                var slant = Math.Sqrt(dist * dist + Math.Pow((d1 - d2) / 2.0, 2));
                return Math.PI * (d1 + d2) / 2.0 * slant;
            }
            case PipeKind.Tee:
            {
                // With no branch port, the tee is treated as a straight run.
                if (part.Ports.Count < 3) return Math.PI * od * Distance(part);
                var runLen = part.Ports[0].Point.DistanceTo(part.Ports[1].Point);
                var mid = (part.Ports[0].Point + part.Ports[1].Point) * 0.5;
                // Branch length is measured from the midpoint of the run to the third port.
                var branchLen = mid.DistanceTo(part.Ports[2].Point);
                var branchOd = part.Ports[2].NominalMm ?? od;
                return Math.PI * od * runLen + Math.PI * branchOd * branchLen;
            }
            default:
                var len = part.LengthMm is { } L && L > 0 && part.Ports.Count < 2 ? L : Distance(part);
                return Math.PI * od * len;
        }
    }

    /// <summary>
    /// Dividing by 1,000,000 converts mm² to m².
    /// </summary>
    public static double OfPartsM2(IEnumerable<PipeComponent> parts) => parts.Sum(OfPartMm2) / 1_000_000.0;

    private static double Distance(PipeComponent part) =>
        part.Ports.Count >= 2 ? part.Ports[0].Point.DistanceTo(part.Ports[1].Point) : part.LengthMm ?? 0;
}
