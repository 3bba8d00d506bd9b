namespace Workbench.Piping.Model;

/// <summary>A named reference of the structure at a position.</summary>
public sealed record ReferencePlane(string Name, double Position);

/// <summary>A named reference at a position that holds only over a rectangle of the two
/// coordinates lying across its kind.</summary>
public sealed record ReferenceZone(ReferenceKind Kind, string Name, double Position,
  double Min1, double Min2, double Max1, double Max2) {
  /// <summary>Whether a model point lies inside the plane over which this name is held.</summary>
  public bool Contains(Vec3 p) {
    // Picks the two coordinates lying across the kind: Y and Z for frames, X and Z for
    // longitudinals, X and Y for decks.
    var (a, b) = Kind switch {
      ReferenceKind.Frame => (p.Y, p.Z),
      ReferenceKind.Longitudinal => (p.X, p.Z),
      _ => (p.X, p.Y),
    };
    // Bounds may be given in either order, and the edges count as inside.
    return a >= Math.Min(Min1, Max1) && a <= Math.Max(Min1, Max1)
      && b >= Math.Min(Min2, Max2) && b <= Math.Max(Min2, Max2);
  }
}
