namespace Workbench.Piping.Model;

/// <summary>A bend node of an elbow: an intermediate point on its axis between the two
/// end ports. <see cref="AngleDeg"/>/<see cref="RadiusMm"/> are optional.</summary>
public sealed record BendNode(Vec3 Point, double? AngleDeg, double? RadiusMm);
