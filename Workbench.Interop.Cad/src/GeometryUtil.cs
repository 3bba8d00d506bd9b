/*
 * Turns imported points, polylines and meshes into display geometry and attribute rows. TubeMesh
 * builds a triangle mesh along a point sequence, DescribeAttributes builds name/value rows from an
 * entity's geometry, and PointText formats coordinates for both. The private vector helpers (Sub,
 * Add, Scale, Length, Normalize, Cross, Distance) work only on ImportedPoint values and hold no
 * state.
 */
using System.Globalization;

namespace Workbench.Interop.Cad;

/// <summary>
/// Shared geometry helpers used by the CAD and IFC import paths.
/// </summary>
public static class GeometryUtil
{
    /// <summary>
    /// The four corners of each tube cross-section lie this far from the segment's axis, so the
    /// default gives a square whose diagonal is 0.5 model units.
    /// </summary>
    public const double DefaultWireHalfWidth = 0.25;

    /// <summary>
    /// Each pair of consecutive points adds its own 8 vertices and 8 triangles, and vertices are
    /// not shared between segments. With fewer than two points the mesh comes back empty; 3
    /// distinct points give 16 vertices and 16 triangles.
    /// </summary>
    public static ImportedMesh TubeMesh(IReadOnlyList<ImportedPoint> points, double halfWidth = DefaultWireHalfWidth)
    {
        var mesh = new ImportedMesh();

        for (int index = 0; index + 1 < points.Count; index++)
        {
            var start = points[index];
            var end = points[index + 1];
            var axis = Normalize(Sub(end, start));
            // Normalize leaves vectors shorter than 1e-12 unchanged, so a repeated point keeps a
            // near-zero axis and is skipped here without adding any vertices.
            if (Length(axis) < 1e-9) continue;

            // The reference must not be close to parallel with the axis, or the cross product
            // collapses. Vertical axis (0,0,1) uses (1,0,0), giving side (0,1,0) and up (-1,0,0).
            var reference = Math.Abs(axis.Z) < 0.9 ? new ImportedPoint(0, 0, 1) : new ImportedPoint(1, 0, 0);
            var side = Normalize(Cross(axis, reference));
            // Axis and side are orthogonal unit vectors, so up is already unit length and needs no
            // Normalize.
            var up = Cross(axis, side);
            // This segment's start ring sits at baseIndex..baseIndex+3 and its end ring at
            // baseIndex+4..baseIndex+7, in the order side, up, -side, -up.
            var baseIndex = mesh.Vertices.Count;
            foreach (var point in new[] { start, end })
            {
                mesh.Vertices.Add(Add(point, Scale(side, halfWidth)));
                mesh.Vertices.Add(Add(point, Scale(up, halfWidth)));
                mesh.Vertices.Add(Add(point, Scale(side, -halfWidth)));
                mesh.Vertices.Add(Add(point, Scale(up, -halfWidth)));
            }

            // Four quads, two triangles each, join the start ring to the end ring; (sideIndex +
            // 1) % 4 wraps side 3 back to vertex 0. Each segment is an open square tube with no
            // end caps.
            for (int sideIndex = 0; sideIndex < 4; sideIndex++)
            {
                // With baseIndex 0 and sideIndex 3, this gives a=3, b=0, c=7, d=4.
                int a = baseIndex + sideIndex;
                int b = baseIndex + (sideIndex + 1) % 4;
                int c = baseIndex + 4 + sideIndex;
                int d = baseIndex + 4 + (sideIndex + 1) % 4;
                mesh.Triangles.Add((a, b, d));
                mesh.Triangles.Add((a, d, c));
            }
        }

        return mesh;
    }

    private static ImportedPoint Sub(ImportedPoint a, ImportedPoint b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    private static ImportedPoint Add(ImportedPoint a, ImportedPoint b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    private static ImportedPoint Scale(ImportedPoint a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    private static double Length(ImportedPoint a) => Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);

    private static ImportedPoint Normalize(ImportedPoint a)
    {
        var len = Length(a);
        return len < 1e-12 ? a : Scale(a, 1 / len);
    }

    private static ImportedPoint Cross(ImportedPoint a, ImportedPoint b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static List<(string Name, string Value)> DescribeAttributes(string kind, ImportedGeometry g)
    {
        var attributes = new List<(string Name, string Value)>
        {
            ("Entity Type", kind),
        };

        // Only the first polyline is described; any further polylines add no rows.
        ImportedPolyline? polyline = g.Polylines.Count > 0 ? g.Polylines[0] : null;
        if (polyline is not null && polyline.Points.Count > 0)
        {
            attributes.Add(("Start Point", PointText(polyline.Points[0])));
            attributes.Add(("End Point", PointText(polyline.Points[^1])));
            attributes.Add(("Closed", polyline.Closed ? "Yes" : "No"));
            attributes.Add(("Points", polyline.Points.Count.ToString(CultureInfo.InvariantCulture)));

            // Eight evenly spaced points on a circle of radius 2 about the origin average to
            // centre (0,0,0), and each lies 2 from it, so the radius shows as 2.0000.
            if (polyline.Points.Count >= 8 && (polyline.Closed || kind == "ARC" || kind == "Curve"))
            {
                // A densely sampled polyline is how an arc or outline arrives; fitting a
                // circle to it back out is the cheapest way to surface a radius for the
                // attribute view.
                var centre = new ImportedPoint(
                    polyline.Points.Average(p => p.X),
                    polyline.Points.Average(p => p.Y),
                    polyline.Points.Average(p => p.Z));
                var radius = polyline.Points.Average(p => Distance(p, centre));
                attributes.Add(("Centre (approx)", PointText(centre)));
                attributes.Add(("Radius (approx)", radius.ToString("0.0000", CultureInfo.InvariantCulture)));
            }
        }

        if (g.Meshes.Count > 0)
        {
            // Vertices from all meshes are pooled, so the centre is a mean weighted by each mesh's
            // vertex count.
            var vertices = g.Meshes.SelectMany(m => m.Vertices).ToList();
            attributes.Add(("Vertex Count", vertices.Count.ToString(CultureInfo.InvariantCulture)));
            attributes.Add(("Triangle Count", g.Meshes.Sum(m => m.Triangles.Count).ToString(CultureInfo.InvariantCulture)));
            if (vertices.Count > 0)
            {
                attributes.Add(("Centre", PointText(new ImportedPoint(
                    vertices.Average(v => v.X),
                    vertices.Average(v => v.Y),
                    vertices.Average(v => v.Z)))));
            }
        }

        return attributes;
    }

    private static double Distance(ImportedPoint a, ImportedPoint b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>
    /// The invariant culture keeps "." as the decimal separator under any locale: (1, 2.5, -3)
    /// gives "x=1.0000, y=2.5000, z=-3.0000".
    /// </summary>
    public static string PointText(ImportedPoint p) =>
        $"x={p.X.ToString("0.0000", CultureInfo.InvariantCulture)}, y={p.Y.ToString("0.0000", CultureInfo.InvariantCulture)}, z={p.Z.ToString("0.0000", CultureInfo.InvariantCulture)}";
}
