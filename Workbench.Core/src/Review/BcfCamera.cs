namespace Workbench.Core.Review;

/// <summary>
/// A viewpoint camera: where it stands, where it looks, which way is up, and its field of view in degrees.
/// </summary>
public sealed record BcfCamera(double[] Position, double[] Direction, double[] Up, double FieldOfViewDeg = 60);
