namespace Workbench.Piping.Model;

/// <summary>A point or direction in model space, in model units (mm).</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public static Vec3 Zero { get; } = new(0, 0, 0);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);

    public double Dot(Vec3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public Vec3 Cross(Vec3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public double Length => Math.Sqrt(Dot(this));
    public double DistanceTo(Vec3 b) => (b - this).Length;

    /// <summary>The unit vector in the same direction; a zero vector stays zero.</summary>
    public Vec3 Normalized() => Length is var l && l > 0 ? this * (1 / l) : Zero;

    /// <summary>The point a fraction <paramref name="t"/> of the way from a to b.</summary>
    public static Vec3 Lerp(Vec3 a, Vec3 b, double t) => a + (b - a) * t;
}
