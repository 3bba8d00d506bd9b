namespace Workbench.Piping.Model;

/// <summary>
/// A branch port joined to a host component at a point, with its distance in mm.
/// </summary>
public sealed record PipeTap(string Branch, int BranchPort, string Host,
    Vec3 Point, double DistanceMm);
