/*
 * Builds triangle meshes for pipe parts by sweeping circular rings along a polyline, and measures
 * the volume they enclose. Sweep finds a tangent at each path point and carries one reference
 * vector from point to point, so the rings keep the same rotation through bends. It joins
 * neighbouring rings with two triangles per segment and can close each end with a fan of triangles
 * around the path point. Cylinder is the two-point case of Sweep.
 */
using Workbench.Piping.Model;

namespace Workbench.Piping.PcfImport;

/// <summary>A triangulated shape: the geometry the viewer draws and the IFC carries.</summary>
public sealed class PipeMesh
{
    public List<Vec3> Vertices { get; } = new();
    public List<(int A, int B, int C)> Triangles { get; } = new();

    /// <summary>
    /// Returns the new vertex's index for use in Tri.
    /// </summary>
    public int Add(Vec3 v) { Vertices.Add(v); return Vertices.Count - 1; }
    public void Tri(int a, int b, int c) => Triangles.Add((a, b, c));

    /// <summary>Signed volume of the closed mesh.</summary>
    public double Volume()
    {
        double volume = 0;
        foreach (var (a, b, c) in Triangles)
            volume += Vertices[a].Dot(Vertices[b].Cross(Vertices[c])) / 6.0;
        return volume;
    }

    /// <summary>A unit vector at right angles to the given direction.</summary>
    static Vec3 Perpendicular(Vec3 t)
    {
        // Projecting the axis of t's smallest component keeps the result far from zero length.
        // Example: t=(0,0,1) picks (1,0,0) and returns (1,0,0).
        var axis = Math.Abs(t.X) <= Math.Abs(t.Y) && Math.Abs(t.X) <= Math.Abs(t.Z) ? new Vec3(1, 0, 0)
            : Math.Abs(t.Y) <= Math.Abs(t.Z) ? new Vec3(0, 1, 0) : new Vec3(0, 0, 1);
        return (axis - t * axis.Dot(t)).Normalized();
    }

    /// <summary>A closed tube following a polyline with one radius per point.</summary>
    public static PipeMesh Sweep(IReadOnlyList<Vec3> path, IReadOnlyList<double> radii,
        int segments = 24, bool capStart = true, bool capEnd = true)
    {
        var mesh = new PipeMesh();
        if (path.Count < 2) return mesh;
        var tangents = new Vec3[path.Count];
        for (int i = 0; i < path.Count; i++)
        {
            var inward = i > 0 ? (path[i] - path[i - 1]).Normalized() : Vec3.Zero;
            var outward = i < path.Count - 1 ? (path[i + 1] - path[i]).Normalized() : Vec3.Zero;
            tangents[i] = (inward + outward).Normalized();
            // Where the path doubles back, inward and outward cancel out, so the one-sided
            // direction is used instead.
            if (tangents[i].Length < 0.5) tangents[i] = i > 0 ? inward : outward;
        }
        // Parallel transport along the curve so the rings do not roll apart at the bends.
        var u = Perpendicular(tangents[0]);
        var rings = new List<int[]>();
        for (int i = 0; i < path.Count; i++)
        {
            // The previous ring's u is projected onto the new ring's plane, so the rings do not
            // twist between points.
            u = (u - tangents[i] * u.Dot(tangents[i])).Normalized();
            if (u.Length < 0.5) u = Perpendicular(tangents[i]);
            var v = tangents[i].Cross(u);
            // When there are fewer radii than points, the last radius is reused; a floor of 0.05
            // keeps every ring from collapsing to a point.
            double r = Math.Max(radii[Math.Min(i, radii.Count - 1)], 0.05);
            var ring = new int[segments];
            for (int k = 0; k < segments; k++)
            {
                double a = 2 * Math.PI * k / segments;
                ring[k] = mesh.Add(path[i] + u * (r * Math.Cos(a)) + v * (r * Math.Sin(a)));
            }
            rings.Add(ring);
        }
        for (int s = 0; s + 1 < rings.Count; s++)
            for (int k = 0; k < segments; k++)
            {
                int k1 = (k + 1) % segments;
                var p0 = rings[s][k]; var p1 = rings[s][k1];
                var q0 = rings[s + 1][k1]; var q1 = rings[s + 1][k];
                // Each pair of neighbouring ring points forms a quad, split into two triangles.
                mesh.Tri(p0, p1, q0); mesh.Tri(p0, q0, q1);
            }
        if (capStart)
        {
            int centre = mesh.Add(path[0]);
            for (int k = 0; k < segments; k++)
                mesh.Tri(centre, rings[0][(k + 1) % segments], rings[0][k]);
        }
        if (capEnd)
        {
            int centre = mesh.Add(path[^1]);
            var last = rings[^1];
            for (int k = 0; k < segments; k++)
                mesh.Tri(centre, last[k], last[(k + 1) % segments]);
        }
        return mesh;
    }

    public static PipeMesh Cylinder(Vec3 a, Vec3 b, double radius,
        int segments = 24, bool capStart = true, bool capEnd = true) =>
        Sweep(new[] { a, b }, new[] { radius, radius }, segments, capStart, capEnd);
}
