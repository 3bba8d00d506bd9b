// Stand-in for ACadSharp's CSMath (not served here): the points and transform the project calls, written from those calls.
namespace CSMath;

public readonly record struct XY(double X, double Y);

public readonly record struct XYZ(double X, double Y, double Z);

/// <summary>An affine map: three axis columns and a translation.</summary>
public sealed class Transform
{
    private readonly XYZ x, y, z, t;

    internal Transform(XYZ x, XYZ y, XYZ z, XYZ t) { this.x = x; this.y = y; this.z = z; this.t = t; }

    public XYZ ApplyTransform(XYZ p) => x.Times(p.X).Plus(y.Times(p.Y)).Plus(z.Times(p.Z)).Plus(t);
}

internal static class Vector
{
    public static XYZ Plus(this XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ Minus(this XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ Times(this XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static XYZ Cross(this XYZ a, XYZ b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static XYZ Unit(this XYZ a) { var l = Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z); return l < 1e-12 ? a : a.Times(1 / l); }

    /// <summary>The axes of the object coordinate system of an extrusion direction (the DXF arbitrary axis rule).</summary>
    public static (XYZ Ax, XYZ Ay, XYZ N) Ocs(XYZ normal)
    {
        var n = normal.Unit();
        var ax = (Math.Abs(n.X) < 1 / 64.0 && Math.Abs(n.Y) < 1 / 64.0 ? new XYZ(0, 1, 0) : new XYZ(0, 0, 1)).Cross(n).Unit();
        return (ax, n.Cross(ax).Unit(), n);
    }

    /// <summary>A point given in the object coordinate system of <paramref name="normal"/>, in world coordinates.</summary>
    public static XYZ FromOcs(this XYZ p, XYZ normal)
    {
        var (ax, ay, n) = Ocs(normal);
        return ax.Times(p.X).Plus(ay.Times(p.Y)).Plus(n.Times(p.Z));
    }
}
