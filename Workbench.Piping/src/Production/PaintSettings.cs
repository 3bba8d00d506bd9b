/*
 * Turns a painted area into a paint volume from coverage and coat count.
 */
using Workbench.Piping.Model;

namespace Workbench.Piping.Production;

/// <summary>Paint settings from UI (optional).</summary>
public sealed record PaintSettings(double CoverageM2PerLitre = 0, double Coats = 1)
{
    public bool IsSet => CoverageM2PerLitre > 0 && Coats > 0 && !double.IsInfinity(CoverageM2PerLitre);
    /// <summary>
    /// Example: 10 m², 2 coats, 8 m²/L gives 2.5 L.
    /// </summary>
    public double Litres(double areaM2) => IsSet ? areaM2 * Coats / CoverageM2PerLitre : 0;
}
