using Workbench.Drawing;
using Workbench.Piping.Model;

namespace Workbench.Piping.Isometric;

/// <summary>Model points onto the isometric sheet.</summary>
public static class IsoProjection
{
    private static readonly double Cos30 = Math.Cos(Math.PI / 6);

    /// <summary>
    /// The sheet point of a model point: the plan is turned a quarter turn per view (North as it
    /// is), then its first axis runs down-right at 30°, its second down-left, and Z straight up
    /// (the sheet is y-down).
    /// </summary>
    public static Pt Project(Vec3 p, IsoView view)
    {
        var (u, v) = view switch
        {
            IsoView.North => (p.X, p.Y),
            IsoView.East => (p.Y, -p.X),
            IsoView.South => (-p.X, -p.Y),
            _ => (-p.Y, p.X),
        };
        return new Pt((u - v) * Cos30, (u + v) * 0.5 - p.Z);
    }
}
