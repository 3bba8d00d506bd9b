namespace Workbench.Drawing;

/// <summary>
/// A point or direction on the sheet, in millimetres, y pointing down.
/// </summary>
public readonly record struct Pt(double X, double Y)
{
    public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
    public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
    public static Pt operator *(Pt a, double k) => new(a.X * k, a.Y * k);

    public double Length => Math.Sqrt(X * X + Y * Y);

    public double DistanceTo(Pt other) => (other - this).Length;

    /// <summary>The same direction at length 1; the zero vector stays zero.</summary>
    public Pt Normalized() => Length is var l && l > 0 ? new(X / l, Y / l) : default;

    /// <summary>The direction a quarter turn away, of the same length.</summary>
    public Pt Perpendicular() => new(-Y, X);

    /// <summary>The point at fraction <paramref name="t"/> of the way from a to b.</summary>
    public static Pt Lerp(Pt a, Pt b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
}
