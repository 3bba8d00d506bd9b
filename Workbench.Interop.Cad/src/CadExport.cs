using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace Workbench.Interop.Cad;

/// <summary>One piece about to be written: a name, a layer, and its geometry.</summary>
public sealed record ExportPiece(string Name, string Layer, ImportedGeometry Geometry);

/// <summary>
/// Writes DWG or DXF. Both go through ACadSharp's document model, which owns the
/// format details rather than us hand-rolling DWG bytes.
/// </summary>
public static class CadDwgDxfWriter
{
    /// <summary>AC1032 = AutoCAD 2018.</summary>
    public static void Write(string path, bool dwg, IReadOnlyList<ExportPiece> pieces,
        ACadVersion version = ACadVersion.AC1032)
    {
        // The document carries the target version, so every entity added below is written in that
        // format.
        var doc = new CadDocument(version);
        // Ordinal keys mean layer names differing only in case are treated as separate layers.
        var layers = new Dictionary<string, Layer>(StringComparer.Ordinal);

        foreach (var piece in pieces)
        {
            // Resolved once per piece, so every mesh and polyline of that piece shares the same
            // layer.
            var layer = EnsureLayer(piece.Layer, doc, layers);

            foreach (var mesh in piece.Geometry.Meshes)
            {
                var m = new Mesh { Layer = layer };
                foreach (var p in mesh.Vertices) m.Vertices.Add(new XYZ(p.X, p.Y, p.Z));
                // Each triangle becomes a three-index face; the indices refer to this mesh's own
                // vertex list, which is why vertices are added first.
                foreach (var (a, b, c) in mesh.Triangles) m.Faces.Add(new[] { a, b, c });
                doc.ModelSpace.Entities.Add(m);
            }

            // A polyline becomes a POLYLINE3D, which is what keeps its vertices in
            // 3D. A 2D LWPOLYLINE would silently drop Z.
            foreach (var polyline in piece.Geometry.Polylines)
            {
                var p = new Polyline3D(polyline.Points.Select(v => new Vertex3D(new XYZ(v.X, v.Y, v.Z))), polyline.Closed)
                {
                    Layer = layer,
                };
                doc.ModelSpace.Entities.Add(p);
            }
        }

        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        // A bare file name yields an empty directory, in which case the current directory is used
        // and nothing is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Write beside the destination, then rename, so a failure partway through
        // cannot leave a truncated file sitting where the user expects a good one.
        var staging = Path.Combine(dir ?? ".",
            Path.GetFileNameWithoutExtension(path) + ".writing-" +
            Guid.NewGuid().ToString("N")[..8] + (dwg ? ".dwg" : ".dxf"));

        if (dwg)
        {
            using var writer = new DwgWriter(staging, doc);
            writer.Write();
        }
        else
        {
            using var writer = new DxfWriter(staging, doc, false);
            writer.Write();
        }

        // Replaces any existing file at the destination; the staging name stays unique per call,
        // so concurrent writes never share a temporary file.
        File.Move(staging, path, overwrite: true);
    }

    /// <summary>
    /// Reuses a layer between pieces rather than adding the same name twice,
    /// which would produce a document with duplicate table entries.
    /// </summary>
    private static Layer EnsureLayer(string name, CadDocument doc,
        Dictionary<string, Layer> layers)
    {
        // A blank or whitespace layer name falls back to "0", so pieces without a layer still land
        // on a valid layer.
        name = string.IsNullOrWhiteSpace(name) ? "0" : name;
        if (layers.TryGetValue(name, out var existing)) return existing;

        // Checks layers already in the document first, so a layer it starts with is reused instead
        // of added a second time.
        var layer = doc.Layers.FirstOrDefault(l => l.Name == name);
        if (layer is null)
        {
            layer = new Layer(name);
            doc.Layers.Add(layer);
        }

        layers[name] = layer;
        return layer;
    }
}
